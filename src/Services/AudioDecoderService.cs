/*
 * Converts an MP3 to a 16-bit little-endian PCM WAV on a thread-pool thread. A first read of the
 * file learns its channel count and rate, and a second stream is decoded to floats in that format.
 * Each float is scaled to a 16-bit sample and written after a 44-byte gap, which is filled with
 * the real header once the data length is known. Any failure is logged, the partial output is
 * deleted and false is returned.
 */
using System.Buffers.Binary;
using SelsaRa.App.Utils;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Enums;
using SoundFlow.Structs;

namespace SelsaRa.App.Services;

/// <summary>
/// Decodes an MP3 into a 16-bit PCM WAV at the MP3's own rate and channel count (at most stereo).
/// </summary>
public sealed class AudioDecoderService : IAudioDecoderService, IDisposable
{
    private readonly Lazy<MiniAudioEngine> _engine = new(() => new MiniAudioEngine());

    public Task<bool> DecodeMp3ToWavAsync(string sourceMp3Path, string outputWavPath) =>
        Task.Run(() => Decode(sourceMp3Path, outputWavPath));

    private bool Decode(string sourceMp3Path, string outputWavPath)
    {
        try
        {
            int channels, rate;
            using (var probe = File.OpenRead(sourceMp3Path))
            {
                var format = AudioFormat.GetFormatFromStream(probe);
                // An unknown layout falls back to stereo, and any count is kept in 1..2; a
                // 6-channel MP3 is decoded down to 2.
                channels = Math.Clamp(format?.Channels ?? 2, 1, 2);
                // A missing or non-positive rate falls back to 44100.
                rate = format?.SampleRate is > 0 and var r ? r : 44100;
            }

            using var source = File.OpenRead(sourceMp3Path);
            using var decoder = _engine.Value.CreateDecoder(source, "mp3",
                new AudioFormat { Format = SampleFormat.F32, Channels = channels, SampleRate = rate });
            using var output = new FileStream(outputWavPath, FileMode.Create, FileAccess.Write, FileShare.None);
            output.Write(new byte[44]);
            var buffer = new float[64 * 1024];
            var pcm = new byte[buffer.Length * 2];
            long dataBytes = 0;
            int read;
            while ((read = decoder.Decode(buffer)) > 0)
            {
                for (var i = 0; i < read; i++)
                {
                    // Scales by 32768 and clamps, so 1.0 gives 32768, clamped to 32767, and -1.0
                    // gives -32768.
                    BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)Math.Clamp((int)MathF.Round(buffer[i] * 32768f), -32768, 32767));
                }
                output.Write(pcm, 0, read * 2);
                dataBytes += read * 2;
            }

            // An empty decode counts as a failure, so the catch below deletes the header-only
            // file.
            if (dataBytes == 0) throw new InvalidDataException("No audio could be decoded from this file.");
            WavNormalizationService.PatchWavSizes(output, channels, rate, dataBytes, 2);
            return true;
        }
        catch (Exception ex)
        {
            ErrorLog.Write($"MP3 decode failed: {sourceMp3Path}", ex);
            try { File.Delete(outputWavPath); } catch (Exception ioError) when (ioError is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    public void Dispose()
    {
        if (_engine.IsValueCreated) _engine.Value.Dispose();
    }
}
