namespace SelsaRa.App.Models;

/// <summary>
/// Outcome of staging remote firmware: the staged image, or an error.
/// </summary>
public sealed record StageResult(StagedFirmware? Staged, string? Error);
