/*
 * Keeps one looping sound per named channel, with channel names compared case-insensitively.
 * Volume and pitch are held in their own dictionaries, apart from the loaded sounds, so Apply can
 * put them back whenever a sound is loaded or a level changes. Every public member takes the same
 * lock, and Unload is entered again from inside it, which the reentrant C# lock allows.
 */
using SelsaRa.App.Audio;
using SelsaRa.App.Models;
using SoundFlow.Components;
using SoundFlow.Enums;

namespace SelsaRa.App.Services;

/// <summary>
/// The SolraNex editor's preview of a script: each channel ("S1", "S2") holds one sound that
/// plays in a loop, with its own volume (0-40) and pitch step (-10..+10). Volume and pitch stay
/// set for the channel when its sound changes. Without an output device channels are silent.
/// </summary>
public sealed class SolraNexAudioPlayer : ISolraNexAudioPlayer
{
    /// <summary>
    /// Provider is always present and carries the pitch; Player is null when there was no output
    /// device at load time, so every playback call on it does nothing.
    /// </summary>
    private sealed record Channel(LoopingRateProvider Provider, SoundPlayer? Player)
    {
        public bool PausedForPreview { get; set; }
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Channel> _channels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _volumes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _pitches = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Loads the sound for the channel; throws FileNotFoundException when the file is missing.</summary>
    public void SelectSound(string channel, string filePath)
    {
        // Decoding happens before the lock is taken, so a slow file doesn't hold up calls on other
        // channels.
        var samples = AudioOutput.Decode(filePath);
        lock (_gate)
        {
            // Any earlier sound on this channel is stopped, taken off the mixer and disposed
            // before the new one replaces it.
            Unload(channel);
            var provider = new LoopingRateProvider(samples, AudioOutput.Format.Channels, AudioOutput.Format.SampleRate);
            var device = AudioOutput.Device;
            SoundPlayer? player = null;
            if (device is not null)
            {
                player = new SoundPlayer(AudioOutput.Engine, AudioOutput.Format, provider);
                device.MasterMixer.AddComponent(player);
            }
            _channels[channel] = new Channel(provider, player);
            Apply(channel);
        }
    }

    public void Play(string channel) => With(channel, c => c.Player?.Play());

    public void Pause(string channel) => With(channel, c => c.Player?.Pause());

    public void Resume(string channel) => With(channel, c => c.Player?.Play());

    public void Stop(string channel) => With(channel, c => c.Player?.Stop());

    public void SetVolume(string channel, int level)
    {
        lock (_gate)
        {
            // Stored even when the channel has no sound yet, so it applies to the next sound
            // selected.
            _volumes[channel] = Math.Clamp(level, ScriptCommand.MinVolume, ScriptCommand.MaxVolume);
            Apply(channel);
        }
    }

    public void SetPitch(string channel, int step)
    {
        lock (_gate)
        {
            // The step is not clamped here; it goes to the provider as given.
            _pitches[channel] = step;
            Apply(channel);
        }
    }

    public void StopAll()
    {
        lock (_gate)
        {
            foreach (var c in _channels.Values) c.Player?.Stop();
        }
    }

    public void Unload(string channel)
    {
        lock (_gate)
        {
            // A channel without a player is only removed from the dictionary; its volume and pitch
            // entries stay.
            if (!_channels.Remove(channel, out var c) || c.Player is null) return;
            c.Player.Stop();
            AudioOutput.Device?.MasterMixer.RemoveComponent(c.Player);
            c.Player.Dispose();
        }
    }

    public void UnloadAll()
    {
        lock (_gate)
        {
            // The keys are copied first because Unload removes entries while the loop runs.
            foreach (var channel in _channels.Keys.ToList()) Unload(channel);
        }
    }

    public void PauseAllForPreviewPause()
    {
        lock (_gate)
        {
            foreach (var c in _channels.Values)
            {
                // Remembers which channels were playing, so the resume restarts only those and not
                // channels that were already paused or stopped.
                c.PausedForPreview = c.Player?.State == PlaybackState.Playing;
                if (c.PausedForPreview) c.Player!.Pause();
            }
        }
    }

    public void ResumeAllForPreviewPause()
    {
        lock (_gate)
        {
            foreach (var c in _channels.Values.Where(c => c.PausedForPreview))
            {
                c.PausedForPreview = false;
                c.Player?.Play();
            }
        }
    }

    public void Dispose() => UnloadAll();

    private void With(string channel, Action<Channel> action)
    {
        lock (_gate)
        {
            if (_channels.TryGetValue(channel, out var c)) action(c);
        }
    }

    private void Apply(string channel)
    {
        if (!_channels.TryGetValue(channel, out var c)) return;
        c.Provider.SetDetent(_pitches.GetValueOrDefault(channel));
        // Volume 0-40 maps linearly to 0..1 and an unset channel plays at full volume, e.g. level
        // 20 gives 0.5; an unset pitch is step 0.
        if (c.Player is not null) c.Player.Volume = _volumes.GetValueOrDefault(channel, ScriptCommand.MaxVolume) / (float)ScriptCommand.MaxVolume;
    }
}
