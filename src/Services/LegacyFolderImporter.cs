namespace SelsaRa.App.Services;

/// <summary>Stage of the legacy folder import.</summary>
public enum LegacyImportPhase { Copying, Converting, Indexing }

/// <summary>Snapshot of the folder-import progress.</summary>
public sealed record LegacyImportProgress(int Done, int Total, string CurrentName,
    double FileFraction, LegacyImportPhase Phase = LegacyImportPhase.Copying);
