namespace SelsaRa.App.Models;

/// <summary>
/// One entry of the unit's sounds folder as a tree, as <see cref="ConnectedDevice.BuildTree"/>
/// builds it.
/// </summary>
public sealed class DeviceTreeNode
{
    public required string Name { get; init; }

    public required bool IsDirectory { get; init; }

    // Full path on the computer, under the unit's sounds folder.
    public required string FullPath { get; init; }

    /// <summary>
    /// Defaults to an empty array, so files and empty directories expose no null children.
    /// </summary>
    public IReadOnlyList<DeviceTreeNode> Children { get; init; }
        = Array.Empty<DeviceTreeNode>();
}
