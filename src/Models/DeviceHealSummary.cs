namespace SelsaRa.App.Models;

/// <summary>
/// Result of a device self-heal pass, listing what was (or would be) repaired.
/// </summary>
public sealed record DeviceHealSummary(
    bool PlaylistExists,
    bool RestoredPlaylistFromStash,
    bool RenamedFilesOrFolders,
    bool DroppedIncompatibleEntries,
    bool DroppedUnresolvedEntries,
    bool RepairedIncompleteOrderedList = false)
{
    /// <summary>
    /// PlaylistExists is left out: finding a playlist is not a repair, so a pass that only confirms
    /// one exists reports no change.
    /// </summary>
    public bool ChangedAnything =>
        RestoredPlaylistFromStash
        || RenamedFilesOrFolders
        || DroppedIncompatibleEntries
        || DroppedUnresolvedEntries
        || RepairedIncompleteOrderedList;
}
