namespace SelsaRa.App.Models;

/// <summary>One entry in a parsed playlist tree — a directory (with children) or a sound file.</summary>
public sealed class PlaylistNode
{
    /// <summary>
    /// Directories carry their entries in Children; a sound file leaves the list empty.
    /// </summary>
    public required string Name { get; init; }
    public required bool IsDirectory { get; init; }
    public bool IsUnresolved { get; set; }
    public List<PlaylistNode> Children { get; init; } = [];
}
