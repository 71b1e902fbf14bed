/*
 * Carries a WAV format description (tag, channels, sample rate, bit depth, data byte count) plus a
 * list of reasons, where an empty list means no conversion is needed. The constructor seeds
 * EffectiveTag from the tag. Since every property is init-only, a with-expression can later give
 * EffectiveTag another value while Tag keeps the one passed in.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace SelsaRa.App.Models;

internal sealed record WavInspection
{
    public WavInspection(ushort tag, ushort channels,
int sampleRate, ushort bitsPerSample, long dataBytes,
IReadOnlyList<string> reasons)
    {
        Tag = tag;
        Channels = channels;

        SampleRate = sampleRate;
        BitsPerSample = bitsPerSample;

        DataBytes = dataBytes;
        Reasons = reasons;
        // EffectiveTag starts equal to Tag, and only an initializer or a with-expression can make
        // them differ.
        EffectiveTag = tag;
    }

    public ushort Tag { get; init; }

    public ushort Channels { get; init; }

    public int SampleRate { get; init; }

    public ushort BitsPerSample { get; init; }

    public long DataBytes { get; init; }

    public IReadOnlyList<string> Reasons { get; init; }

    /// <summary>
    /// Computed on each read rather than stored: two reasons give true, an empty list gives false,
    /// and a null list would throw.
    /// </summary>
    public bool NeedsConversion => Reasons.Count > 0;

    public ushort EffectiveTag { get; init; }

    /// <summary>
    /// Supplies the body of the record's ToString, using the shorter labels Rate and Bits and also
    /// printing the computed NeedsConversion.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Tag = ");
        builder.Append(Tag.ToString());
        builder.Append(", Channels = ");
        builder.Append(Channels.ToString());
        builder.Append(", Rate = ");
        builder.Append(SampleRate.ToString());
        builder.Append(", Bits = ");
        builder.Append(BitsPerSample.ToString());
        builder.Append(", DataBytes = ");
        builder.Append(DataBytes.ToString());
        builder.Append(", Reasons = ");
        builder.Append(Reasons);
        builder.Append(", NeedsConversion = ");
        builder.Append(NeedsConversion.ToString());
        builder.Append(", EffectiveTag = ");
        builder.Append(EffectiveTag.ToString());
        return true;
    }

    /// <summary>
    /// Yields only the six constructor values, so EffectiveTag cannot be read through positional
    /// deconstruction or patterns.
    /// </summary>
    public void Deconstruct(out ushort tag, out ushort channels, out int sampleRate, out ushort bitsPerSample, out long dataBytes, out IReadOnlyList<string> reasons)
    {
        tag = Tag;
        channels = Channels;
        sampleRate = SampleRate;
        bitsPerSample = BitsPerSample;
        dataBytes = DataBytes;
        reasons = Reasons;
    }
}
