using System.Buffers.Binary;
using System.Text;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Reads a WAV header and tells whether the unit can play the file as it is.
/// </summary>
internal static class Wav
{
    private const ushort ExtensibleFormatTag = 65534;

    /// <summary>
    /// The file's format and every reason the unit can't play it (none when it can); null when the
    /// file is not a RIFF/WAVE file with a format chunk and a data chunk.
    /// </summary>
    public static WavInspection? AnalyzeForDevice(string path, DeviceAudioSpec spec)
    {
        byte[] header = new byte[Math.Max(spec.MaxHeaderBytes, 64 * 1024)];
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            Array.Resize(ref header, stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false));
        }
        if (header.Length < 12 || Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || Encoding.ASCII.GetString(header, 8, 4) != "WAVE") return null;

        ushort rawTag = 0, tag = 0, channels = 0, bits = 0;
        int rate = 0;
        var position = 12;
        while (position + 8 <= header.Length)
        {
            var id = Encoding.ASCII.GetString(header, position, 4);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(position + 4));
            var body = position + 8;
            if (id == "fmt " && size >= 16 && body + 16 <= header.Length)
            {
                rawTag = tag = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(body));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(body + 2));
                rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(body + 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(body + 14));
                if (tag == ExtensibleFormatTag && size >= 26 && body + 26 <= header.Length) tag = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(body + 24));
            }
            else if (id == "data")
            {
                if (channels == 0 || rate == 0) return null;
                var reasons = new List<string>();
                if (!spec.FormatTags.Contains(tag)) reasons.Add($"the audio is stored as format {tag}, which the unit can't play");
                else if (rawTag == ExtensibleFormatTag) reasons.Add("the file uses an extended format header, which the unit doesn't read");
                if (!spec.BitDepths.Contains(bits)) reasons.Add($"the audio is {bits}-bit, which the unit can't play");
                if (!spec.ChannelCounts.Contains(channels)) reasons.Add($"the audio has {channels} channels; the unit plays mono or stereo");
                if (!spec.SampleRates.Contains(rate)) reasons.Add($"the sample rate is {Khz(rate)}, which the unit can't play");
                else if (ExceedsStereoLimit(rate, spec, channels, bits)) reasons.Add($"stereo at {Khz(rate)} is above the unit's stereo limit of {Khz(spec.MaxStereoSampleRate)}");
                if (body > spec.MaxHeaderBytes) reasons.Add($"the audio starts after the first {spec.MaxHeaderBytes:N0} bytes, further than the unit reads");
                return new WavInspection(tag, channels, rate, bits, Math.Min(size, new FileInfo(path).Length - body), reasons);
            }
            position = body + (int)Math.Min(size + (size & 1), int.MaxValue - body);
        }
        return null;
    }

    /// <summary>A readable description, e.g. "16-bit PCM stereo, 44.1 kHz".</summary>
    public static string DescribeAudio(int formatCode, int sampleRate, int channels, int bitsPerSample) =>
        $"{bitsPerSample}-bit {(formatCode == 3 ? "float" : formatCode == 1 ? "PCM" : $"format {formatCode}")} " +
        $"{(channels == 1 ? "mono" : channels == 2 ? "stereo" : $"{channels}-channel")}, {Khz(sampleRate)}";

    /// <summary>
    /// The rate to write: the source rate when the unit plays it, else the highest rate the unit
    /// plays that is not above the source rate, else the lowest rate the unit plays.
    /// </summary>
    public static int TargetSampleRate(int sampleRate, DeviceAudioSpec spec, int channels, int bitsPerSample)
    {
        var allowed = spec.SampleRates.Where(r => !ExceedsStereoLimit(r, spec, channels, bitsPerSample)).OrderBy(r => r).ToList();
        if (allowed.Contains(sampleRate)) return sampleRate;
        return allowed.LastOrDefault(r => r <= sampleRate, allowed.FirstOrDefault(spec.SampleRates.Min()));
    }

    private static bool ExceedsStereoLimit(int rate, DeviceAudioSpec spec, int channels, int bits) =>
        channels >= 2 && bits >= spec.StereoRateLimitMinBits && rate > spec.MaxStereoSampleRate;

    private static string Khz(int rate) => $"{rate / 1000.0:0.###} kHz";
}
