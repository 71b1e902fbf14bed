using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// PlayList.txt: a tab-indented tree, one entry per line. A line whose name ends in a
/// three-letter sound extension is a sound; any other line is a folder. The depth is the
/// number of leading tabs. The file is Latin-1; callers read and write the text.
/// </summary>
public static class PlaylistFileFormat
{
    private static readonly string[] SoundExtensions = [".wav", ".16b", ".24b", ".32b", ".xfp"];

    public static IReadOnlyList<PlaylistNode> Parse(IEnumerable<string> lines)
    {
        List<PlaylistNode> roots = [];
        // open[d] is the folder at depth d that later, deeper lines go into.
        List<PlaylistNode> open = [];
        foreach (var line in lines)
        {
            var depth = 0;
            while (depth < line.Length && line[depth] == '\t') depth++;
            var name = line[depth..].TrimEnd('\r');
            if (name.Trim().Length == 0) continue;
            depth = Math.Min(depth, open.Count);
            var node = new PlaylistNode { Name = name, IsDirectory = !IsSound(name) };
            (depth == 0 ? roots : open[depth - 1].Children).Add(node);
            if (node.IsDirectory)
            {
                open.RemoveRange(depth, open.Count - depth);
                open.Add(node);
            }
        }
        return roots;
    }

    public static void Write(TextWriter writer, IReadOnlyList<PlaylistNode> rootNodes)
    {
        foreach (var node in rootNodes) Write(writer, node, 0);
    }

    private static void Write(TextWriter writer, PlaylistNode node, int depth)
    {
        writer.Write(new string('\t', depth) + node.Name + "\r\n");
        foreach (var child in node.Children) Write(writer, child, depth + 1);
    }

    private static bool IsSound(string name) =>
        SoundExtensions.Any(ext => name.Length > ext.Length && name.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
}
