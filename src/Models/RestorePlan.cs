namespace SelsaRa.App.Models;

/// <summary>
/// What writing a project onto a remote will change, checked <b>before</b> the operator commits to
/// the write.
///
/// <para><see cref="IsIdentical"/> means writing would change nothing at all — the remote already has
/// this project's sounds, scripts and playlist.</para>
/// </summary>
public sealed record RestorePlan(
    int SoundsToAdd,
    int SoundsToReplace,
    int SoundsUnchanged,
    int SoundsToRemove,
    long BytesToCopy,
    IReadOnlyList<string> CategoriesAdded,
    IReadOnlyList<string> CategoriesRemoved,
    int ScriptsToAdd,
    int ScriptsToReplace,
    int ScriptsUnchanged,
    int ScriptsToRemove,
    PlaylistChange Playlist,
    IReadOnlyList<string>? ScriptsWithUnsupportedCommands = null,
    IReadOnlyList<string>? UnsupportedCommands = null)
{
    /// <summary>True when no sound or script would be added, replaced or removed and the playlist stays as it is.</summary>
    public bool IsIdentical =>
        SoundsToAdd == 0 && SoundsToReplace == 0 && SoundsToRemove == 0 &&
        ScriptsToAdd == 0 && ScriptsToReplace == 0 && ScriptsToRemove == 0 &&
        Playlist == PlaylistChange.None;

    /// <summary>The project's scripts that use a command this remote doesn't run; never null.</summary>
    public IReadOnlyList<string> IncompatibleScripts => ScriptsWithUnsupportedCommands ?? [];
    /// <summary>
    /// This falls back to an empty list just like IncompatibleScripts. Neither list affects
    /// IsIdentical, so a plan can be identical and still report incompatible commands.
    /// </summary>
    public IReadOnlyList<string> IncompatibleCommands => UnsupportedCommands ?? [];
}
