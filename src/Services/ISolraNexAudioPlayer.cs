/*
 * Contract for a multichannel player keyed by channel name: select a file for a channel, then
 * play, pause, resume, stop, set volume or pitch, and unload.
 */
namespace SelsaRa.App.Services;

public interface ISolraNexAudioPlayer : IDisposable
{
    void SelectSound(string channel, string filePath);

    void Play(string channel);

    void Pause(string channel);

    void Resume(string channel);

    void Stop(string channel);

    void SetVolume(string channel, int level);

    void SetPitch(string channel, int step);

    void StopAll();

    void Unload(string channel);

    void UnloadAll();

    /// <summary>
    /// These form a pair: pause everything for a preview pause, then resume it all afterward.
    /// </summary>
    void PauseAllForPreviewPause();

    void ResumeAllForPreviewPause();
}
