namespace SelsaRa.App.Models;

/// <summary>
/// Progress of a loadout save or load.
/// </summary>
public sealed record BackupProgress(int PercentComplete, string StatusText);
