using SelsaRa.App.Audio;
using SelsaRa.App.Utils;
using SoundFlow.Components;
using SoundFlow.Providers;

namespace SelsaRa.App.Services;

/// <summary>
/// A short two-tone ping after a finished job. Never throws; without an output device it is silent.
/// </summary>
public sealed class NotificationSoundService : INotificationSoundService
{
    private static readonly Lazy<float[]> Ping = new(BuildPing);

    public void PlayPing()
    {
        try
        {
            var device = AudioOutput.Device;
            if (device is null) return;
            var player = new SoundPlayer(AudioOutput.Engine, AudioOutput.Format, new RawDataProvider(Ping.Value, AudioOutput.Format.SampleRate));
            // Removed off the audio thread once it has played.
            player.PlaybackEnded += (_, _) => Task.Run(() =>
            {
                device.MasterMixer.RemoveComponent(player);
                player.Dispose();
            });
            device.MasterMixer.AddComponent(player);
            player.Play();
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Couldn't play the ping", ex);
        }
    }

    /// <summary>880 Hz then 1320 Hz, 90 ms each, faded in and out, interleaved stereo.</summary>
    private static float[] BuildPing()
    {
        int rate = AudioOutput.Format.SampleRate, tone = rate * 90 / 1000;
        var samples = new float[tone * 2 * 2];
        for (var i = 0; i < tone * 2; i++)
        {
            var frequency = i < tone ? 880 : 1320;
            var envelope = Math.Min(1, Math.Min(i % tone, tone - i % tone) / (rate * 0.01));
            samples[i * 2] = samples[i * 2 + 1] = (float)(0.3 * envelope * Math.Sin(2 * Math.PI * frequency * i / rate));
        }
        return samples;
    }
}
