using System.Buffers.Binary;
using System.IO;
using SelsaRa.App.Audio;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;
using SoundFlow.Abstracts;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Enums;
using SoundFlow.Structs;
namespace SelsaRa.App.Services;

/// <summary>
/// Produces a WAV the device can play,
/// converting in a temp directory only when the file needs it.
/// Decoding, channel downmix and resampling run through SoundFlow (miniaudio).
/// </summary>
public sealed class WavNormalizationService : IWavNormalizationService, IDisposable
{
    private const int WavHeaderSize = 44;
    private const int DecodeFrames = 64 * 1024;
    private readonly MiniAudioEngine _engine = new();

    /// <summary>
    /// Prepares the input file for the device,
    /// converting it as needed and writing into a temp directory only when the file needs it.
    /// A file the device already accepts comes back as <see cref="WavNormalizationOutcome.NotNeeded"/>,
    /// with no file written and the source path in use.
    /// </summary>
    public Task<WavNormalizationResult> PrepareAsync(string sourcePath, DeviceAudioSpec spec, Action? conversionStarting = null) =>
        // Decoding and resampling block, so none of it runs inline.
        Task.Run(() => PrepareCore(sourcePath, spec, conversionStarting));

    private WavNormalizationResult PrepareCore(
        string sourcePath, DeviceAudioSpec spec, Action? conversionStarting)
    {
        // 32-bit stereo PCM is handled before anything else, whatever the container.
        try
        {
            // An unreadable file is handed back unchanged rather than failing, so the upload can
            // still go ahead with the source.
            if (WaveAnalyzer.IsWideStereo(sourcePath)) return PrepareStereoPcm32(sourcePath, spec, conversionStarting);
        }
        catch (Exception unreadable) when (unreadable is IOException or UnauthorizedAccessException)
        {
            return WavNormalizationResult.NotNeeded;
        }

        // XFP clips are turned into WAV, normalized like any other WAV and turned back.
        if (Path.GetExtension(sourcePath).Equals(".xfp", StringComparison.OrdinalIgnoreCase))
        {
            return PrepareXfp(sourcePath, spec, conversionStarting);
        }

        if (!Path.GetExtension(sourcePath).Equals(".wav", StringComparison.OrdinalIgnoreCase))
            return WavNormalizationResult.NotNeeded;

        WavInspection? info;
        try
        {
            // Not .wav despite the extension: leave it for the firmware to reject as it does today.
            info = Wav.AnalyzeForDevice(sourcePath, spec);
        }
        catch (Exception unreadable) when (unreadable is IOException or UnauthorizedAccessException)
        {
            return WavNormalizationResult.NotNeeded; // sending the source is no worse than today
        }

        if (info is null || !info.NeedsConversion) return WavNormalizationResult.NotNeeded;
        conversionStarting?.Invoke();

        var sourceConfig = Wav.DescribeAudio(info.Tag, info.SampleRate, info.Channels, info.BitsPerSample);
        // More than two channels are reduced to stereo; mono and stereo keep their channel count.
        var targetChannels = Math.Min((int)info.Channels, 2);
        var targetRate = Wav.TargetSampleRate(info.SampleRate, spec, targetChannels, info.BitsPerSample);
        // PCM of 24 bits and more keeps 24 bits; everything else is written as 16-bit.
        var bytesPerSample = info.Tag == 1 && info.BitsPerSample >= 24 ? 3 : 2;

        string? tempDir = null;
        try
        {
            // Everything lands in a fresh guid directory,
            // so one recursive delete reclaims the whole conversion.
            tempDir = CreateTempDirectory();
            var outputPath = Path.Combine(tempDir, Path.GetFileName(sourcePath));
            var frames = RunConvert(sourcePath, outputPath, info.SampleRate, targetChannels, targetRate, bytesPerSample);

            var outputConfig = Wav.DescribeAudio(1, targetRate, targetChannels, bytesPerSample * 8);
            var length = new FileInfo(sourcePath).Length;
            var outputLength = new FileInfo(outputPath).Length;
            var duration = (double)frames / targetRate;
            return WavNormalizationResult.Converted(outputPath, tempDir, sourceConfig, outputConfig,
                info.Reasons, length, outputLength, duration, targetRate != info.SampleRate);
        }
        catch (Exception unexpected)
        {
            // Which exception a native codec raises can't be known in advance.
            ErrorLog.Write($"WAV conversion failed ({info.SampleRate} Hz, {info.Channels} ch, " +
                $"{info.BitsPerSample}-bit, format {info.Tag})", unexpected);
            // tempDir is null if the directory could not be created, and cleanup accepts that.
            CleanupTempDirectory(tempDir);
            return WavNormalizationResult.Failure(sourceConfig, info.Reasons, unexpected.Message);
        }
    }

    /// <summary>
    /// Converts a 32-bit-stereo PCM file, which the device mis-plays, into 32-bit mono
    /// at the source's own rate. A .wav result that still needs conversion
    /// goes through the normal path once more.
    /// </summary>
    private WavNormalizationResult PrepareStereoPcm32(
        string sourcePath, DeviceAudioSpec spec, Action? conversionStarting)
    {
        if (conversionStarting != null) conversionStarting();

        bool wav = Path.GetExtension(sourcePath).Equals(".wav", StringComparison.OrdinalIgnoreCase);
        string sourceConfig = "32-bit stereo";
        string? tempDir = null;
        try
        {
            tempDir = CreateTempDirectory();
            var outputPath = Path.Combine(tempDir, Path.GetFileName(sourcePath));
            var frames = WaveAnalyzer.DownmixWideStereo(sourcePath, outputPath);
            // Zero frames means nothing could be read, so the temp directory is removed here
            // because no result will own it.
            if (frames == 0)
            {
                CleanupTempDirectory(tempDir);
                return WavNormalizationResult.Failure(sourceConfig, [
                    "the audio is 32-bit stereo, which the unit can't play properly; " +
                    "it will be saved as 32-bit mono",
                ], "No audio could be read from this file.");
            }

            var headerBytes = new byte[WavHeaderSize];
            using (var output = File.OpenRead(outputPath)) output.ReadExactly(headerBytes);
            // A non-.wav output is .xfp, nibble-swapped; read its header as plain WAV.
            if (!wav) headerBytes = XfpFile.SwappedCopy(headerBytes);
            var format = BinaryPrimitives.ReadUInt16LittleEndian(headerBytes.AsSpan(20));
            var rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(headerBytes.AsSpan(24));
            sourceConfig = Wav.DescribeAudio(format, rate, 2, 32);

            // The downmix keeps the source rate, so a result the device still can't play
            // goes through the normal conversion.
            if (wav && Wav.AnalyzeForDevice(outputPath, spec) is { NeedsConversion: true })
            {
                // The inner pass writes its own guid directory, so this directory with the mono
                // intermediate can be deleted once that pass returns.
                var converted = PrepareCore(outputPath, spec, conversionStarting: null);
                CleanupTempDirectory(tempDir);
                return converted;
            }

            var targetConfig = Wav.DescribeAudio(format, rate, 1, 32);
            return WavNormalizationResult.Converted(outputPath, tempDir, sourceConfig, targetConfig,
                ["the audio is 32-bit stereo, which the unit can't play properly; " +
                    "it will be saved as 32-bit mono"], new FileInfo(sourcePath).Length,
                new FileInfo(outputPath).Length, (double)frames / rate, false);
        }
        catch (Exception unexpected)
        {
            ErrorLog.Write("WAV conversion failed (32-bit stereo to mono)", unexpected);
            CleanupTempDirectory(tempDir);
            return WavNormalizationResult.Failure(
                sourceConfig,
                ["the audio is 32-bit stereo, which the unit can't play properly; " +
                    "it will be saved as 32-bit mono"],
                unexpected.Message);
        }
    }

    /// <summary>
    /// XFP routes convert only when the clip needs it; an unreadable clip is sent untouched.
    /// </summary>
    private WavNormalizationResult PrepareXfp(string sourcePath, DeviceAudioSpec spec, Action? conversionStarting)
    {
        bool converting = false;
        try
        {
            return (converting = WaveAnalyzer.ExceedsStereoRateLimit(sourcePath, spec))
                ? ConvertXfp(sourcePath, spec, conversionStarting)
                : WavNormalizationResult.NotNeeded;
        }
        catch (Exception unreadable) when (unreadable is IOException or UnauthorizedAccessException)
        {
            // A clip that fails while being converted is reported rather than sent unchanged.
            if (converting)
            {
                ErrorLog.Write("XFP conversion failed", unreadable);
                return WavNormalizationResult.Failure("XFP", [], unreadable.Message);
            }

            return WavNormalizationResult.NotNeeded;
        }
    }

    /// <summary>
    /// Turns the XFP clip into a WAV, normalizes it and turns the result back into an XFP
    /// named after the source.
    /// </summary>
    private WavNormalizationResult ConvertXfp(string sourcePath, DeviceAudioSpec spec, Action? conversionStarting)
    {
        var tempDir = CreateTempDirectory();
        try
        {
            var wavPath = Path.Combine(tempDir, Path.GetFileNameWithoutExtension(sourcePath) + ".wav");
            XfpFile.Convert(sourcePath, wavPath);

            var result = PrepareCore(wavPath, spec, conversionStarting);
            // NotNeeded or Failure carry no file inside tempDir, so they are returned as they are
            // and the finally block removes the intermediate WAV.
            if (result.Outcome != WavNormalizationOutcome.Converted)
            {
                return result;
            }

            // The converted file becomes the send path, so it carries the source's name.
            try
            {
                // The XFP output goes next to the converted WAV in that conversion's own temp
                // directory, not in tempDir, so the finally block below does not delete it.
                var namedOutput = Path.Combine(Path.GetDirectoryName(result.OutputPath)!, Path.GetFileName(sourcePath));
                XfpFile.Convert(result.OutputPath, namedOutput);
                File.Delete(result.OutputPath);
                return result.WithOutput(namedOutput);
            }
            catch
            {
                // If re-encoding fails, the inner conversion's directory is removed before
                // rethrowing, so no temp folder is left behind by the result that is dropped.
                result.DeleteTemp();
                throw;
            }
        }
        finally
        {
            CleanupTempDirectory(tempDir);
        }
    }

    /// <summary>
    /// One complete signal path: source rate -> optional channel downmix -> target rate ->
    /// WAV samples -> file. The header is a placeholder patched with the real sizes once
    /// streaming ends.
    /// </summary>
    /// <returns>Output frames written.</returns>
    private long RunConvert(string sourcePath, string outputPath,
        int sourceRate, int channels, int targetRate, int bytesPerSample)
    {
        using var source = File.OpenRead(sourcePath);
        // The decoder is asked for float samples already mixed to the target channel count at the
        // source rate, so only resampling is left to this method.
        using var sourceDecoder = _engine.CreateDecoder(
            source, "wav",
            new AudioFormat { Format = SampleFormat.F32, Channels = channels, SampleRate = sourceRate });
        using var destination = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        destination.Write(new byte[WavHeaderSize]);
        // With equal rates no resampler is built and decoded samples go straight to the writer.
        var resampler = sourceRate == targetRate
            ? null : new FastResampler(sourceRate, targetRate, channels);
        long dataBytes = 0;
        // pcm starts empty and only grows, so one buffer serves every chunk; it is reallocated
        // only when a chunk needs more bytes than any earlier chunk.
        var pcm = new byte[0];

        // miniaudio hands over float samples; only whole frames are passed on.
        var decodeBuffer = new float[DecodeFrames];
        int samplesRead;
        while ((samplesRead = sourceDecoder.Decode(decodeBuffer)) > 0)
        {
            // Trailing samples that don't fill a whole frame are dropped, so the resampler and the
            // writer never see a split frame; with 2 channels and 7 samples read, 6 are kept.
            int validSamples = samplesRead - samplesRead % channels;
            if (resampler is null)
            {
                WriteSamples(decodeBuffer.AsSpan(0, validSamples));
            }
            else
            {
                resampler.Process(decodeBuffer.AsSpan(0, validSamples), false, WriteSamples);
            }
        }

        // The final call with an empty span and true flushes the samples the resampler still
        // holds, so the tail of the clip is written before the header is patched.
        resampler?.Process(ReadOnlySpan<float>.Empty, true, WriteSamples);
        // An empty data chunk is raised as an error, so the caller's catch cleans up the temp
        // directory and reports a failure instead of returning a silent file.
        if (dataBytes == 0) throw new InvalidDataException("No audio could be decoded from this file.");

        PatchWavSizes(destination, channels, targetRate, dataBytes, bytesPerSample);
        destination.Flush();
        // Frames equal data bytes over the frame size; 96,000 bytes of 16-bit stereo is 96000 / (2
        // * 2) = 24,000 frames.
        return dataBytes / (channels * bytesPerSample);

        void WriteSamples(ReadOnlySpan<float> samples)
        {
            if (pcm.Length < samples.Length * bytesPerSample)
            {
                pcm = new byte[samples.Length * bytesPerSample];
            }

            for (var index = 0; index < samples.Length; index++)
            {
                if (bytesPerSample == 2)
                {
                    // Floats in [-1, 1) scale to the 16-bit range; 1.0 gives 32768, which the
                    // clamp holds to 32767, and anything beyond full scale is clipped, not
                    // wrapped.
                    var value = Math.Clamp((int)MathF.Round(samples[index] * 32768f), -32768, 32767);
                    BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(index * 2), (short)value);
                }
                else
                {
                    // 24-bit samples use 2^23 as full scale and are stored as three little-endian
                    // bytes, the low byte first, with the sign carried in the top byte.
                    var value = Math.Clamp((int)MathF.Round(samples[index] * 8388608f), -8388608, 8388607);
                    pcm[index * 3] = (byte)value;
                    pcm[index * 3 + 1] = (byte)(value >> 8);
                    pcm[index * 3 + 2] = (byte)(value >> 16);
                }
            }

            destination.Write(pcm, 0, samples.Length * bytesPerSample);
            dataBytes += samples.Length * bytesPerSample;
        }
    }

    /// <summary>
    /// Writes the final RIFF/WAVE PCM header over the placeholder at the start of the stream.
    /// </summary>
    internal static void PatchWavSizes(Stream destination, int channels, int rate, long dataBytes, int bytesPerSample)
    {
        var header = new byte[WavHeaderSize];
        "RIFF"u8.CopyTo(header);
        // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus the data;
        // 96,000 data bytes give 96,036.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), (int)(36 + dataBytes));
        "WAVEfmt "u8.CopyTo(header.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(22), (short)channels);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24), rate);
        // Byte rate is rate * channels * bytes per sample; 44,100 Hz 16-bit stereo gives 176,400.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), rate * channels * bytesPerSample);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(32), (short)(channels * bytesPerSample));
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(34), (short)(bytesPerSample * 8));
        "data"u8.CopyTo(header.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(40), (int)dataBytes);
        // The stream is rewound last so the 44 placeholder bytes written before streaming are
        // overwritten in place, leaving the sample data untouched.
        destination.Position = 0;
        destination.Write(header);
    }

    private static string CreateTempDirectory()
    {
        // The guid keeps concurrent conversions of files with the same name from sharing a
        // directory.
        var name = "SelsaRa-wav-" + Guid.NewGuid().ToString("N");
        try
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name)).FullName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An environment whose temp location is not writable (or not creatable) falls back
            // to the app's own data directory.
            return Directory.CreateDirectory(
                Path.Combine(AppDataPaths.GetAppDataDirectory(), "Temp", name)).FullName;
        }
    }

    private static void CleanupTempDirectory(string? path)
    {
        if (path is null) return;
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: a leftover temp directory is harmless.
        }
    }

    public void Dispose() => _engine.Dispose();
}
