namespace SelsaRa.App.Models;

/// <summary>
/// Outcome of converting one sound on the computer.
/// </summary>
public sealed record AudioConversionResult(bool Succeeded, string? OutputPath, string? UndeletedOriginalPath, string? ErrorMessage);
