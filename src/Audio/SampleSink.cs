using System;

namespace SelsaRa.App.Audio;

/// <summary>
/// Receives a block of interleaved float samples produced by the resampler.
/// </summary>
public delegate void SampleSink(ReadOnlySpan<float> samples);
