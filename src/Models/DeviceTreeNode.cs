namespace SelsaRa.App.Models;

/// <summary>
/// One entry of the radio's own file tree — the same directory↔child shape
/// <see cref="SoundBankNode"/> uses on the host side.
/// </summary>
public sealed class DeviceTreeNode
{
    /// <summary>
    /// For the root node, FullPath is "/".
    /// </summary>
    public required string Name { get; init; }

    public required bool IsDirectory { get; init; }

    // Absolute device-side path: "/" for root, "/Sounds/..." beneath it.
    public required string FullPath { get; init; }

    /// <summary>
    /// Defaults to an empty array, so files and empty directories expose no null children.
    /// </summary>
    public IReadOnlyList<DeviceTreeNode> Children { get; init; }
        = Array.Empty<DeviceTreeNode>();
}
