using System.Text.RegularExpressions;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// One reading of the radio's channel, plus whether there's a settings
/// file to read it from at all.
/// </summary>
/// <param name="FileExists">
/// <c>settings/settings.dat</c> is there.
/// </param>
/// <param name="Channel">
/// <c>null</c> when the file is missing, has no channel line or can't be
/// read. Channel 0 is a real channel.
/// </param>
public sealed record RadioChannelReading(bool FileExists, int? Channel);

/// <summary>
/// Reading and writing the channel in <c>settings/settings.dat</c> on the device.
/// </summary>
public static partial class RadioChannelFile
{
    /// <summary>The device's folder for its settings.</summary>
    public const string FolderName = "settings";

    /// <summary>The file in it that could hold the channel.</summary>
    public const string FileName = "settings.dat";

    /// <summary>Settings written when the device has no settings file yet.</summary>
    private const string DefaultSettings =
        "ADDR 5\r\nCONTRST 5\r\nBCKLGHT 2\r\nFLLSTFMT 0\r\nLANG 0\r\nVOLLMT 0\r\nBATTYPE 2\r\nAOFFINDX 1\r\n";

    /// <summary>Where the file would be, device or no device there.</summary>
    public static string FilePath(string rootPath)
    {
        return Path.Combine(rootPath, FolderName, FileName);
    }

    /// <summary>The channel number on the file's own <c>ADDR</c> line,
    /// or null for no <c>ADDR</c> line or a damaged one.</summary>
    public static int? ParseChannel(string text)
    {
        foreach (var raw in SplitKeepingEmptyLines(text))
        {
            var match = ChannelLine().Match(raw);
            if (match is { Success: true } &&
                int.TryParse(match.Groups["n"].Value, out var channel))
            {
                return channel;
            }
        }

        return null;
    }

    /// <summary>
    /// Latin1 maps each byte to one char and back, so bytes outside ASCII in the rest of the file
    /// survive the rewrite unchanged.
    /// </summary>
    private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.Latin1;

    /// <summary>The file's text with its channel changed, the line added
    /// at the top if the file doesn't have one.</summary>
    public static string WithChannel(string text, int channel)
    {
        var line = ReplaceableChannelLine();

        // A file whose ADDR lines are all damaged gets a fresh line prepended. ParseChannel takes
        // the first valid line, so the new one wins on the next read.
        if (!line.IsMatch(text))
        {
            return "ADDR " + channel + "\r\n" + text;
        }

        // Only the first writable ADDR line changes, and ${before} keeps its indent and spacing.
        // For example, "ADDR 5\r\n" with channel 12 becomes "ADDR 12\r\n", and any later ADDR
        // lines stay as they are.
        return line.Replace(text, "${before}" + channel, count: 1);
    }

    /// <summary>
    /// The text split on <c>\r\n</c>, <c>\r</c> and <c>\n</c>, keeping blank lines.
    /// </summary>
    private static List<string> SplitKeepingEmptyLines(string text)
    {
        // \r\n is replaced first so one CRLF ending isn't counted as two line breaks with an empty
        // line between them.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();

        // The file ends in a line ending, which is not an empty line at
        // the end for anything about it to take notice of.
        while (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }

        return lines;
    }

    /// <summary>
    /// A number too big for int fails TryParse, so that line is skipped like a damaged one and the
    /// search moves on to later lines.
    /// </summary>
    [GeneratedRegex(@"^\s*ADDR\s+(?<n>\d+)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ChannelLine();

    /// <summary>
    /// With Multiline, $ matches only before \n. The \r? lets CRLF lines match, and the lookahead
    /// leaves the \r in place.
    /// </summary>
    [GeneratedRegex(
        @"^(?<before>[ \t]*ADDR[ \t]+)\d+(?=[ \t]*\r?$)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex ReplaceableChannelLine();

    /// <summary>From whatever is mounted at <paramref name="rootPath"/>.</summary>
    public static RadioChannelReading Read(string rootPath)
    {
        var path = FilePath(rootPath);

        if (!File.Exists(path))
        {
            return new RadioChannelReading(FileExists: false, Channel: null);
        }

        try
        {
            return new RadioChannelReading(FileExists: true, ParseChannel(File.ReadAllText(path, Latin1)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Radio channel: couldn't read settings file", exception);
            // FileExists stays true so callers can tell an unreadable file apart from a missing
            // one.
            return new RadioChannelReading(FileExists: true, Channel: null);
        }
    }

    /// <summary>
    /// The file's channel line changed in place, or a file of its own,
    /// on <paramref name="rootPath"/>. Returns null on success, otherwise
    /// the message to show.
    /// </summary>
    /// <remarks>
    /// The changed text is written to a ~-prefixed temporary file first,
    /// then moved over the real one.
    /// </remarks>
    public static string? Write(
        DeviceProfile profile,
        string rootPath,
        int channel)
    {
        var range = profile.RadioChannel;

        if (range is null)
        {
            return $"{profile.DisplayName} doesn't have a radio channel to set.";
        }

        // Both checks run before anything on the device is touched, so a rejected channel never
        // creates the folder or the file.
        if (!range.Contains(channel))
        {
            return $"The channel must be between {range.Min} and {range.Max}.";
        }

        try
        {
            var folder = Path.Combine(rootPath, FolderName);
            var path = FilePath(rootPath);
            string text;
            if (File.Exists(path))
            {
                text = File.ReadAllText(path, Latin1);
            }
            else
            {
                // The defaults already contain an ADDR line, which WithChannel then overwrites
                // with the requested channel.
                text = DefaultSettings;

                if (!Directory.Exists(folder))
                {
                    // The hidden flag is only set on a folder created here. An existing folder
                    // keeps its attributes.
                    Directory.CreateDirectory(folder);

                    // The settings folder is marked hidden where the
                    // file system has that attribute.
                    if (OperatingSystem.IsWindows())
                    {
                        File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.Hidden);
                    }
                }
            }

            // The temporary file sits in the same folder as the real one, so the move stays on one
            // volume. A crash mid-write leaves the old settings intact.
            var temp = Path.Combine(folder, "~FXP-settings.tmp");
            DeviceFlush.WriteAllText(temp, WithChannel(text, channel), Latin1);
            File.Move(temp, path, overwrite: true);
            DeviceFlush.File(path);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Radio channel: couldn't write settings file", exception);
            // The returned message doubles as the failure signal, since null means success.
            return "The channel couldn't be written to the device: " + exception.Message;
        }
    }
}
