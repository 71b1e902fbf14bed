using System.Collections.Generic;

namespace SelsaRa.App.Utils;

/// <summary>
/// The outcome of running the renames on disk, with the script and playlist
/// updates that went with them.
/// </summary>
public sealed record NameTidyResult(
    int Renamed,
    IReadOnlyList<string> Failures,
    int ScriptsUpdated,
    int ScriptFailures,
    int PlaylistEntriesUpdated,
    string? PlaylistError,
    bool UnitGone)
{
    /// <summary>
    /// True only when nothing failed, no playlist error was reported and the unit is still there.
    /// </summary>
    public bool Succeeded =>
        Failures.Count == 0 && ScriptFailures == 0 && PlaylistError is null && !UnitGone;
}

/// <summary>
/// What the name tidy is about to do. This is the confirmation step.
/// </summary>
public sealed record NameTidyPlan(
    IReadOnlyList<NameRename> Renames,
    IReadOnlyList<NameSkip> Skipped,
    int SoundFileCount,
    int ScriptsAffected,
    int ScriptReferences,
    bool ImportFolderLeftAlone)
{
    /// <summary>Renames plus one step per script plus the final project write.</summary>
    public int TotalSteps => Renames.Count + ScriptsAffected + 1;
}

/// <summary>Reported once per rename and once per script, so one progress bar covers the run.</summary>
public readonly record struct NameTidyProgress(int Done, int Total, string CurrentName);
