namespace SelsaRa.App.Models;

/// <summary>
/// Outcome of staging unit firmware: the staged file (null when it failed), or an error.
/// </summary>
public sealed record UnitFirmwareStageResult(StagedUnitFirmware? Staged, string? Error);
