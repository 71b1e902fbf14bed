using System;
using System.Collections.Generic;
using System.Text;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Predicts the OrderedList.txt the unit writes from Playlist.txt and SoundsList.txt.
/// Folder lines set the current folder at their tab depth; each sound line is matched
/// with a SoundsList.txt entry of the same name inside the same folders.
/// </summary>
public static class OrderedListSimulator {
    /// <summary>
    /// Only SlotLength and MaxFolderDepth are used in matching; LongNameThreshold sets when a
    /// name is shortened, for lines longer than 37 characters.
    /// </summary>
    private const int LongNameThreshold = 36;
    private const int SlotLength = 32;
    private const int MaxFolderDepth = 5;

    /// <returns>
    /// The predicted lines and the number of playlist lines. When a sound line has no
    /// match in SoundsList.txt, prediction stops there and that line's number is returned.
    /// </returns>
    public static OrderedListPrediction Predict(string playlistText, string soundsListText) {
        var playlistLines = ReadLines(playlistText);
        var soundList = ReadLines(soundsListText);

        // Folder paths, five levels deep at most: one set from SoundsList.txt and one from
        // Playlist.txt. Empty means the level is not set.
        var soundsListFolders = new string[MaxFolderDepth];
        var playlistFolders = new string[MaxFolderDepth];
        Array.Fill(soundsListFolders, "");
        Array.Fill(playlistFolders, "");

        var written = new List<string>();
        int? stoppedAt = null;

        for (var playlistIndex = 0; playlistIndex < playlistLines.Count; playlistIndex++) {
            // Separators are swapped before the length check, so shortening sees the name as it
            // will be written.
            var playlistEntry = SwapSeparators(playlistLines[playlistIndex]);
            if (playlistEntry.Length > LongNameThreshold + 1) {
                playlistEntry = ShortenLongName(playlistEntry);
            }
            if (!IsSoundLine(playlistEntry)) {
                // Folder lines are written as they are and set the playlist's current folder.
                written.Add(playlistEntry);
                SetFolderSlot(playlistEntry, playlistFolders);
                continue;
            }
            string? comparison = null;
            // SoundsList.txt is scanned from the top for every sound, and its folder slots carry
            // over from the previous scan instead of being reset.
            foreach (var sound in soundList) {
                if (sound.IndexOf(',') < 0) {
                    SetFolderSlot(sound, soundsListFolders);
                    continue;
                }
                if (TryMatch(sound, soundsListFolders, playlistEntry, playlistFolders, out var found)) {
                    comparison = found;
                    break;
                }
            }
            if (comparison is null) {
                // Stopping at the first unmatched sound leaves every later playlist line
                // unpredicted, matching a unit that stops writing there.
                stoppedAt = playlistIndex + 1;
                break;
            }
            // Written as "name,field", where the field is the one after the name in the matching
            // SoundsList.txt line.
            written.Add(playlistEntry + "," + comparison);
        }

        return new OrderedListPrediction(written, playlistLines.Count, stoppedAt);
    }

    /// <summary>
    /// Matches one SoundsList.txt line against a playlist entry: the name before the first
    /// comma (after any leading commas) must be equal, and every folder set so far in
    /// SoundsList.txt must equal the playlist's folder at the same depth. On a match,
    /// <paramref name="comparison"/> is the field that follows the name.
    /// </summary>
    private static bool TryMatch(string sound, string[] soundsListFolders, string playlistEntry, string[] playlistFolders, out string comparison) {
        comparison = "";
        var from = 0;
        while (from < sound.Length && sound[from] == ',') {
            from++;
        }
        var comma = sound.IndexOf(',', from);
        if (comma < 0) {
            return false;
        }
        if (!string.Equals(sound[from..comma], playlistEntry, StringComparison.Ordinal)) {
            return false;
        }

        for (var depth = 0; depth < MaxFolderDepth; depth++) {
            // Only folders set in SoundsList.txt are compared; a deeper playlist folder never
            // prevents a match.
            if (soundsListFolders[depth].Length == 0) {
                break;
            }
            if (!string.Equals(soundsListFolders[depth], playlistFolders[depth], StringComparison.Ordinal)) {
                return false;
            }
        }

        var rest = sound[(comma + 1)..];
        var nextComma = rest.IndexOf(',');
        // Only the field up to the next comma is kept; a trailing carriage return is dropped.
        comparison = (nextComma < 0 ? rest : rest[..nextComma]).TrimEnd('\r');
        return true;
    }

    /// <summary>
    /// Stores a folder line at the depth given by its leading tabs, cut to 32 characters,
    /// and clears all deeper folders. Lines nested too deeply are ignored.
    /// </summary>
    private static void SetFolderSlot(string line, string[] slots) {
        var depth = 0;
        while (depth < Math.Min(line.Length, MaxFolderDepth) && line[depth] == '\t') {
            depth++;
        }
        if (depth >= MaxFolderDepth) {
            return;
        }
        var name = line[Math.Min(depth, line.Length)..];
        // The cut uses the whole line's length, tabs included, capped at 32. With two tabs and a
        // 40-character name it keeps 32 characters.
        var maxLength = Math.Min(line.Length, SlotLength);
        slots[depth] = name.Length > maxLength ? name[..maxLength] : name;
        for (var i = depth + 1; i < MaxFolderDepth; i++) {
            slots[i] = "";
        }
    }

    /// <summary>Splits text into lines, dropping carriage returns; a last line without a newline is kept.</summary>
    public static List<string> ReadLines(string text) {
        // Removing every CR before splitting makes CRLF and LF files yield the same lines; a
        // trailing newline adds no empty last line.
        text = text.Replace("\r", "");
        var lines = new List<string>();
        var start = 0;
        while (start < text.Length) {
            var newline = text.IndexOf('\n', start);
            if (newline < 0) {
                lines.Add(text[start..]);
                break;
            }
            lines.Add(text[start..newline]);
            start = newline + 1;
        }
        return lines;
    }

    /// <summary>
    /// Latin-1 maps each byte to one char and back losslessly, so file names keep
    /// their exact bytes.
    /// </summary>
    public static string DecodeBytes(byte[] bytes) => Encoding.Latin1.GetString(bytes);
    public static byte[] EncodeBytes(string text) => Encoding.Latin1.GetBytes(text);

    private static string SwapSeparators(string line) {
        // Every comma and dot becomes an underscore except the last dot. "a,b.v1.wav" becomes
        // "a_b_v1.wav".
        var lastDot = line.LastIndexOf('.');
        var chars = line.ToCharArray();
        for (var i = 0; i < chars.Length; i++) {
            if (chars[i] is ',' or '.') {
                chars[i] = '_';
            }
        }
        if (lastDot >= 0) {
            chars[lastDot] = '.';
        }
        return new string(chars);
    }

    /// <summary>
    /// Shortens a sound name longer than 32 characters (not counting its extension) to
    /// its first 31 characters, "*" and the extension, keeping the leading tabs.
    /// </summary>
    private static string ShortenLongName(string line) {
        var tabs = 0;
        while (tabs < line.Length && line[tabs] == '\t') {
            tabs++;
        }
        var name = line[tabs..];
        // Needs a three-letter sound extension and more than 32 name characters before it. A
        // 40-character name plus ".wav" becomes 31 characters, "*", ".wav" (36 in all).
        if (HasSoundExtension(name) && name.Length - 4 > SlotLength) {
            name = name[..31] + "*" + name[^4..];
        }
        return new string('\t', tabs) + name;
    }

    /// <summary>Whether a playlist line is a sound (as opposed to a folder line).</summary>
    private static bool IsSoundLine(string line) {
        if (line.Length <= 4) {
            return false;
        }
        // Only the last five characters are checked, so the extension must end the line.
        return HasSoundExtension(line[^5..]);
    }

    private static bool HasSoundExtension(string name) {
        var dot = -1;
        // The loop stops before index 0, so a name such as ".wav" has no extension.
        for (var i = name.Length - 1; i > 0; i--) {
            if (name[i] == '.') {
                dot = i;
                break;
            }
        }
        if (dot < 1) {
            return false;
        }
        var extension = name[(dot + 1)..];
        if (extension.Length != 3) {
            return false;
        }
        return extension.ToUpperInvariant() is "WAV" or "16B" or "24B" or "32B" or "XFP";
    }
}
