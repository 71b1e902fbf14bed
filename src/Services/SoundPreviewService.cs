using SelsaRa.App.Audio;
using SoundFlow.Components;
using SoundFlow.Providers;

namespace SelsaRa.App.Services;

/// <summary>
/// Plays one sound at a time to the end. Without an output device it plays silently for the
/// sound's length, so <see cref="PlaybackFinished"/> still comes.
/// </summary>
public sealed class SoundPreviewService : ISoundPreviewService
{
    private readonly object _gate = new();
    private SoundPlayer? _player;
    private CancellationTokenSource? _silent;
    private int _generation;

    public bool IsPlaying { get; private set; }

    public event EventHandler? PlaybackFinished;

    public async Task PlayAsync(string filePath)
    {
        Stop();
        int generation;
        lock (_gate) generation = _generation;
        var samples = await Task.Run(() => AudioOutput.Decode(filePath));
        var device = AudioOutput.Device;
        lock (_gate)
        {
            // A Stop or another play while decoding wins over this one.
            if (generation != _generation) return;
            IsPlaying = true;
            if (device is null)
            {
                var silent = _silent = new CancellationTokenSource();
                _ = Task.Delay(AudioOutput.Duration(samples.Length), silent.Token)
                    .ContinueWith(t => { if (!t.IsCanceled) Finish(generation); }, TaskScheduler.Default);
                return;
            }

            var player = _player = new SoundPlayer(AudioOutput.Engine, AudioOutput.Format, new RawDataProvider(samples, AudioOutput.Format.SampleRate));
            // The event comes on the audio thread, which must not remove its own component.
            player.PlaybackEnded += (_, _) => Task.Run(() => Finish(generation));
            device.MasterMixer.AddComponent(player);
            player.Play();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _generation++;
            Release();
        }
    }

    private void Finish(int generation)
    {
        lock (_gate)
        {
            if (generation != _generation) return;
            Release();
        }
        PlaybackFinished?.Invoke(this, EventArgs.Empty);
    }

    private void Release()
    {
        IsPlaying = false;
        _silent?.Cancel();
        _silent = null;
        if (_player is null) return;
        _player.Stop();
        AudioOutput.Device?.MasterMixer.RemoveComponent(_player);
        _player.Dispose();
        _player = null;
    }
}
