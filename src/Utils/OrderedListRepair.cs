using System;
using System.Collections.Generic;
using System.IO;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Detects an OrderedList.txt that looks incomplete compared with Playlist.txt.
/// </summary>
public static class OrderedListRepair {
    /// <summary>
    /// Keys are drive name, both line counts and the clean-end flag, so a changed state on the same
    /// unit is reported again.
    /// </summary>
    private static readonly HashSet<string> RepairedThisSession = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true, after removing OrderedList.txt and dropping the device's cached sound list, when it has
    /// fewer non-empty lines than Playlist.txt or does not end cleanly. The same state
    /// of the same unit is reported only once per session; after that it is left alone.
    /// </summary>
    public static bool RepairIfIncomplete(ConnectedDevice device) {
        try {
            var orderedListPath = Path.Combine(device.SoundsPath, device.Profile.OrderedListFileName);
            if (!File.Exists(orderedListPath) || !File.Exists(device.PlaylistPath)) {
                return false;
            }

            var playlistLines = CountSoundLines(device.PlaylistPath);
            var orderedLines = CountSoundLines(orderedListPath);
            // When the inspector returns nothing, the file is treated as ending cleanly and only
            // the line counts decide.
            var lastLineComplete = UnitIndexInspector.Inspect(device)?.OrderedListEndsCleanly ?? true;
            if (orderedLines >= playlistLines && lastLineComplete) {
                return false;
            }

            var repairKey = $"{device.Drive.Name}|{playlistLines}|{orderedLines}|{lastLineComplete}";
            if (!RepairedThisSession.Add(repairKey)) {
                ErrorLog.Write($"OrderedList.txt still looks incomplete after an earlier repair this session (playlist {playlistLines} lines, ordered list {orderedLines}, ends cleanly: {lastLineComplete}); left alone");
                return false;
            }

            ErrorLog.Write($"OrderedList.txt looked incomplete (playlist {playlistLines} lines, ordered list {orderedLines}, ends cleanly: {lastLineComplete}); removed it so the unit rebuilds");
            DeviceDelete.File(orderedListPath);
            device.InvalidateSoundListCache();
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            ErrorLog.Write("OrderedList.txt completeness check", ex);
            return false;
        }
    }

    private static int CountSoundLines(string path) {
        var count = 0;
        // ReadWrite sharing lets the count run while the unit or another process has the file
        // open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line) {
            if (line.Trim().Length > 0) {
                count++;
            }
        }
        return count;
    }
}
