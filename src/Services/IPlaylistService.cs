/*
 * Contract for loading, saving and rebuilding a device's playlist from its contents, and for
 * keeping a local stashed copy that can be restored or retired.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public interface IPlaylistService
{
    PlaylistLoadResult Load(ConnectedDevice device);

    void Save(ConnectedDevice device, IReadOnlyList<PlaylistNode> rootNodes);

    IReadOnlyList<PlaylistNode> BuildFromDevice(ConnectedDevice device);

    void StashLocalCopy(ConnectedDevice device);

    void StashLastManualCopy(ConnectedDevice device);

    /// <summary>
    /// Returns a bool telling whether a restore from the local stash happened.
    /// </summary>
    bool TryRestoreFromLocalStash(ConnectedDevice device);

    void RetireLocalStash(ConnectedDevice device);
}
