namespace SelsaRa.App.Models;

/// <summary>Outcome of opening a playlist file.</summary>
public record PlaylistLoadResult(
    IReadOnlyList<PlaylistNode> RootNodes,
    IReadOnlyList<string> UnresolvedFileNames,
    bool FileExists);
