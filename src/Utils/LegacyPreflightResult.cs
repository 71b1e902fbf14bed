namespace SelsaRa.App.Utils;

/// <summary>
/// What the check before a legacy import found: a reason it can't start, or the estimates shown to the user.
/// </summary>
public sealed record LegacyPreflightResult(
    string? BlockingMessage,
    long EstimatedBytes,
    int SoundCount,
    int ConversionCount,
    int EstimatedMinutes,
    int AlreadyThereCount);
