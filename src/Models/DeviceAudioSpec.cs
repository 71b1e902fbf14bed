using System.Collections.Generic;

namespace SelsaRa.App.Models;

/// <summary>
/// Describes what a Beltelix unit can actually play: the accepted WAV sample
/// rates, bit depths, channel counts and format tags, plus the largest header
/// read per file.
/// </summary>
public sealed record DeviceAudioSpec(
    IReadOnlyList<int> SampleRates,
    IReadOnlyList<int> BitDepths,
    IReadOnlyList<int> ChannelCounts,
    IReadOnlyList<int> FormatTags,
    int MaxHeaderBytes)
{
    /// <summary>Maximum sample rate (Hz) for a 2-channel stereo file.</summary>
    public int MaxStereoSampleRate { get; init; } = 48000;

    /// <summary>
    /// A stereo file above MaxStereoSampleRate is rejected if its bit depth is
    /// at least this value.
    /// </summary>
    public int StereoRateLimitMinBits { get; init; } = 16;

    /// <summary>
    /// 44.1/48/88.2/96 kHz, mono or stereo, 16/24/32-bit PCM or IEEE float,
    /// one 1024-byte header read per file.
    /// </summary>
    public static DeviceAudioSpec FromFirmware { get; } = new(
        SampleRates: new[] { 44_100, 48_000, 88_200, 96_000 },
        BitDepths: new[] { 16, 24, 32 },
        ChannelCounts: new[] { 1, 2 },
        FormatTags: new[] { 1, 3 },
        MaxHeaderBytes: 1024);
}
