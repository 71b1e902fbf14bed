/*
 * Contract for previewing one sound, with IsPlaying and a PlaybackFinished event.
 */
namespace SelsaRa.App.Services;

public interface ISoundPreviewService
{
    bool IsPlaying { get; }

    event EventHandler? PlaybackFinished;

    Task PlayAsync(string filePath);

    void Stop();
}
