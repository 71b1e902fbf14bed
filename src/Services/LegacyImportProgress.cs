namespace SelsaRa.App.Services;

/// <summary>Snapshot of the folder-import progress.</summary>
public sealed record LegacyImportProgress(int Done, int Total, string CurrentName,
    double FileFraction, LegacyImportPhase Phase = LegacyImportPhase.Copying);
