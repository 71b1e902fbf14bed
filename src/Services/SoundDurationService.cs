using SelsaRa.App.Audio;

namespace SelsaRa.App.Services;

/// <summary>
/// How long a sound file plays, from its decoder; null when the file can't be read as audio.
/// </summary>
public sealed class SoundDurationService : ISoundDurationService
{
    public TimeSpan? GetDuration(string filePath)
    {
        try
        {
            using var decoder = AudioOutput.OpenDecoder(filePath);
            if (decoder.Length > 0) return AudioOutput.Duration(decoder.Length);
            // Length is unknown for some streams, so the samples are counted.
            var buffer = new float[64 * 1024];
            long count = 0;
            int read;
            while ((read = decoder.Decode(buffer)) > 0) count += read;
            return count > 0 ? TimeSpan.FromSeconds((double)count / AudioOutput.Format.Channels / AudioOutput.Format.SampleRate) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }
}
