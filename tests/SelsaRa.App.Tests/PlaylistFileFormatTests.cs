/*
 * Checks PlaylistFileFormat. It reads a playlist's tab-indented lines into a tree of PlaylistNode
 * and writes the tree back with one tab per level and CRLF endings.
 */
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class PlaylistFileFormatTests
{
    /// <summary>
    /// Writes the tree to a string so it can be compared with the expected text.
    /// </summary>
    private static string Write(IReadOnlyList<PlaylistNode> roots)
    {
        using var writer = new StringWriter();
        PlaylistFileFormat.Write(writer, roots);
        return writer.ToString();
    }

    [Fact]
    public void ParseThenWrite_GivesBackTheSameText_WithFoldersAndSoundsTold()
    {
        var text = "Coyote\r\n\tHowl.wav\r\n\tPups\r\n\t\tYip.16b\r\nFox\r\n\tCafe.XFP\r\n";
        // Splitting on LF leaves \r on each line and a final empty line, and the round trip must
        // still give back the exact text.
        var roots = PlaylistFileFormat.Parse(text.Split('\n'));

        Assert.Collection(roots,
            coyote => Assert.Collection(coyote.Children,
                howl => Assert.False(howl.IsDirectory),
                pups => { Assert.True(pups.IsDirectory); Assert.Equal("Yip.16b", Assert.Single(pups.Children).Name); }),
            fox => { Assert.True(fox.IsDirectory); Assert.False(Assert.Single(fox.Children).IsDirectory); });
        Assert.Equal(text, Write(roots));
    }

    [Fact]
    public void Parse_SkipsBlankLines_AndHangsTooDeepLinesOnTheDeepestOpenFolder()
    {
        // A line too deep for its parent hangs one level under the deepest open folder.
        // Whitespace-only lines are skipped.
        var roots = PlaylistFileFormat.Parse(["Coyote", "", "\t\t\tHowl.wav", "\t\tBark.wav", "   ", ".wav", "Notes.txt", "Top.32b"]);

        Assert.Equal(["Coyote", ".wav", "Notes.txt", "Top.32b"], roots.Select(n => n.Name));
        // A bare ".wav" and Notes.txt are taken as folders, while Top.32b is a sound.
        Assert.Equal([true, true, true, false], roots.Select(n => n.IsDirectory));
        Assert.Equal("Coyote\r\n\tHowl.wav\r\n\tBark.wav\r\n.wav\r\nNotes.txt\r\nTop.32b\r\n", Write(roots));
    }
}
