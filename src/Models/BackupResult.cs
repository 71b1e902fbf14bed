namespace SelsaRa.App.Models;

/// <summary>
/// Outcome of a backup.
/// </summary>
public sealed record BackupResult();
