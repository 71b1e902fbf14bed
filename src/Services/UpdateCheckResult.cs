namespace SelsaRa.App.Services;

/// <summary>
/// Outcome of a check for a newer program version.
/// </summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, string? LatestVersion, string? DownloadUrl, string? Published);
