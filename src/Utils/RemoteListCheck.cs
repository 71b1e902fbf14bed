using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// "Check the remote's list". Reads the remote's sound.db next to the unit's list and reports the
/// lines that were damaged, went missing or were added. It also says whether the remote's copy
/// looks out of date or cut off.
/// </summary>
public static class RemoteListCheck
{
    /// <summary>
    /// The remote is recognised by this volume label, or by the unit-side marker files checked
    /// below.
    /// </summary>
    public const string RemoteLabel = "TX2000";
    public const string RemoteListFileName = "sound.db";

    private const double DamageFractionThreshold = 0.10;
    private const int DamageMinimum = 10;
    private const int MaxLineMatchSearch = 40;
    /// <summary>Characters a damaged entry can have lost.</summary>
    private const int MaxLostChars = 6;

    /// <summary>Lines past the last match that mark the remote's copy as cut off.</summary>
    private const int CutOffMinimumTail = 5;

    /// <summary>
    /// Returns the first ready drive holding sound.db that is either labelled as the remote or has
    /// foxdata.csv with no Sounds folder; null when none qualifies.
    /// </summary>
    public static DriveInfo? FindRemote()
    {
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            // A drive that throws while being probed is skipped so one bad drive doesn't stop the
            // scan.
            try
            {
                if (!drive.IsReady) continue;
                string root = drive.RootDirectory.FullName;
                if (!File.Exists(Path.Combine(root, RemoteListFileName))) continue;
                // On Linux the volume label is the mount path, so the mount folder's own name stands in for it.
                bool labelled = string.Equals(OperatingSystem.IsLinux() ? Path.GetFileName(Path.TrimEndingDirectorySeparator(drive.VolumeLabel)) : drive.VolumeLabel, RemoteLabel, StringComparison.OrdinalIgnoreCase);
                bool foxDataWithoutSounds = File.Exists(Path.Combine(root, "foxdata.csv"))
                                    && !Directory.Exists(Path.Combine(root, "Sounds"));
                if (labelled || foxDataWithoutSounds) return drive;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>
    /// The compare reference: the unit's ordered list, the same file the remote's sound.db is
    /// built from, falling back to the full sounds list.
    /// </summary>
    public static string? FindUnitList(ConnectedDevice device)
    {
        // The ordered list is tried first; the full sounds list is used only when it is absent.
        // Null when neither file exists.
        foreach (string name in new[] { device.Profile.OrderedListFileName, device.Profile.SoundsListTextFileName })
        {
            string path = Path.Combine(device.SoundsPath, name);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// Reads both lists from disk and compares them.
    /// </summary>
    public static RemoteListResult CheckFiles(string unitListPath, string remoteListPath)
    {
        return Compare(Path.GetFileName(unitListPath),
                       File.ReadAllBytes(unitListPath),
                       File.ReadAllBytes(remoteListPath));
    }

    public static RemoteListResult Compare(string unitListName, byte[] unitBytes, byte[] remoteBytes)
    {
        // Both files are read as ASCII, so any byte above 127 becomes '?' on both sides and
        // compares equal.
        List<string> unitLines = SplitLines(System.Text.Encoding.ASCII.GetString(unitBytes));
        List<string> remoteLines = SplitLines(System.Text.Encoding.ASCII.GetString(remoteBytes));

        var damaged = new List<RemoteListDamage>();
        int missing = 0, insertedLines = 0;
        // r is the next unmatched remote line; lastMatch is the last unit index accounted for,
        // used to measure the cut-off tail.
        int r = 0, lastMatch = -1;

        for (int u = 0; u < unitLines.Count; u++)
        {
            string unitListLine = unitLines[u];
            // The usual case: both lists in step, so both advance by one.
            if (r < remoteLines.Count && unitListLine == remoteLines[r]) { r++; lastMatch = u; continue; }

            int found = -1;
            // The search looks at most 40 remote lines ahead; a unit line further away than that
            // counts as missing, not as a run of inserts.
            int searchEnd = Math.Min(r + MaxLineMatchSearch, remoteLines.Count);
            for (int searchIndex = r; searchIndex < searchEnd; searchIndex++)
            {
                if (remoteLines[searchIndex] == unitListLine) { found = searchIndex; break; }
            }
            if (found >= 0)
            {
                // Remote lines skipped to reach the match are counted as extra. Example: r = 3,
                // found = 6 adds 3 extra and resumes at 7.
                insertedLines += found - r;
                r = found + 1;
                lastMatch = u;
                continue;
            }

            // Damage is tested only after no exact match turns up nearby, so an exact line ahead
            // wins over a shortened one here.
            if (r < remoteLines.Count && IsDamagedCopyOf(unitListLine, remoteLines[r]))
            {
                // The last flag is true when the damaged remote line no longer ends in a number
                // after its comma.
                damaged.Add(new RemoteListDamage(unitListLine.Trim('\t'), remoteLines[r].Trim('\t'), !EndsWithNumber(remoteLines[r])));
                r++;
                lastMatch = u;
                continue;
            }

            missing++;
        }
        // Remote lines left unread after the last unit line all count as extra.
        insertedLines += Math.Max(0, remoteLines.Count - r);

        int unitEntries = unitLines.Count(EndsWithNumber);
        int remoteIntactEntries = remoteLines.Count(EndsWithNumber);
        int remoteCommaEntries = remoteLines.Count(l => l.Contains(','));

        // Out of date when differences exceed the larger of 10 or a tenth of the unit's lines.
        // Example: 300 lines gives a limit of 30, 50 lines a limit of 10.
        bool looksOutOfDate = damaged.Count + missing + insertedLines > Math.Max(DamageMinimum, (int)(unitLines.Count * DamageFractionThreshold));

        // The unit's lines after the last one the remote matched: a run of them with hardly anything
        // else missing or extra means the download stopped short rather than the list being old.
        int tailMissing = unitLines.Count - 1 - lastMatch;
        // Cut off needs at least 5 unmatched unit lines at the end, at most one missing line
        // before them, at most one extra line, and a non-empty remote list; an empty remote file
        // never counts as cut off.
        bool truncated = tailMissing >= CutOffMinimumTail && missing - tailMissing <= 1 && insertedLines <= 1 && remoteLines.Count > 0;
        // A cut-off copy is reported as cut off, not as out of date, even when the tail is long
        // enough to pass the out-of-date limit.
        if (truncated) looksOutOfDate = false;

        return new RemoteListResult(unitListName, unitLines.Count, unitEntries, remoteLines.Count, remoteIntactEntries, remoteCommaEntries,
            damaged, missing, insertedLines, looksOutOfDate, truncated, tailMissing);
    }

    private static List<string> SplitLines(string text)
    {
        // blank lines are dropped so a stray line ending doesn't shift the compare
        return text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>Does this line end in a number after its last comma?</summary>
    private static bool EndsWithNumber(string line)
    {
        int comma = line.LastIndexOf(',');
        // A trailing comma or a line without a comma is not a complete entry.
        if (comma < 0 || comma == line.Length - 1) return false;
        for (int i = comma + 1; i < line.Length; i++)
            if (line[i] is < '0' or > '9') return false;
        return true;
    }

    /// <summary>
    /// Is <paramref name="corrupted"/> this unit line with a few characters dropped - and nothing
    /// added or rearranged?
    /// </summary>
    private static bool IsDamagedCopyOf(string unitLine, string corrupted)
    {
        // Only a line 1 to 6 characters shorter than the unit line can count as damaged; equal or
        // longer lines never do.
        int lost = unitLine.Length - corrupted.Length;
        if (lost < 1 || lost > MaxLostChars) return false;

        // Greedy subsequence walk: true only when every character of the shorter line appears in
        // order in the unit line. Example: "ab,12" from "abc,123".
        int i = 0;
        foreach (char c in unitLine)
        {
            if (i < corrupted.Length && corrupted[i] == c) i++;
        }
        return i == corrupted.Length;
    }

    /// <summary>The text dialog's summary line and detail body (copy-report works on the result).</summary>
    public static (string Summary, string Detail) Describe(RemoteListResult result)
    {
        // Checks run in order cut off, out of date, clean, then the itemised differences, so a
        // cut-off result never gets the out-of-date text.
        if (result.Truncated)
        {
            int retained = result.UnitLineCount - result.TailMissingCount;
            const string summary = "The remote's list was cut off.";
            string detail = $"The remote has only the first {retained:N0} of the unit's {result.UnitLineCount:N0} lines " +
                            $"({result.RemoteIntactEntryCount:N0} of {result.UnitEntryCount:N0} sounds in the unit's {result.UnitListName}). " +
                            $"The download stopped part way, and the remote accepted it as complete. " +
                            $"Sync again and check again. If it stops short again, tell BELTELIX support (Copy report).{NoteAboutOrderedList(result)}";
            return (summary, detail);
        }

        if (result.LooksOutOfDate)
        {
            const string summary = "The remote's list doesn't match the unit's.";
            string detail = $"The remote has {result.RemoteLineCount:N0} lines and the unit's {result.UnitListName} " +
                            $"has {result.UnitLineCount:N0}, and many of them differ. That usually means the remote holds an older list. " +
                            $"Run the sync from the TX2000 again, plug the remote back in, and check again.";
            return (summary, detail);
        }

        if (result.IsClean)
        {
            const string summary = "The remote's list matches the unit's.";
            string detail = $"All {result.UnitEntryCount:N0} sounds in the unit's {result.UnitListName} arrived on the remote unchanged." +
                            NoteAboutOrderedList(result);
            return (summary, detail);
        }

        var counts = new List<string>();
        if (result.Damaged.Count > 0) counts.Add($"{result.Damaged.Count:N0} damaged entr{(result.Damaged.Count == 1 ? "y" : "ies")}");
        if (result.MissingCount > 0) counts.Add($"{result.MissingCount:N0} missing");
        if (result.ExtraCount > 0) counts.Add($"{result.ExtraCount:N0} extra");
        string summaryText = "The remote's list has differences: " + string.Join(", ", counts) + ".";

        var sb = new System.Text.StringBuilder();
        sb.Append($"The unit's {result.UnitListName} lists {result.UnitEntryCount:N0} sounds. " +
                  $"The remote has {result.RemoteIntactEntryCount:N0} complete entries");
        if (result.RemoteCommaEntryCount != result.RemoteIntactEntryCount)
            sb.Append($" and counts about {result.RemoteCommaEntryCount:N0} sounds");
        sb.Append('.');
        sb.Append(NoteAboutOrderedList(result));

        if (result.LostIdCount > 0)
        {
            sb.Append($" {result.LostIdCount:N0} of the damaged entries lost the number that tells the remote which sound it is.");
        }
        if (result.Damaged.Count > 0)
        {
            sb.Append("\n\nDamaged (unit -> remote):");
            // The dialog lists at most 15 damaged entries; the copied report lists every one.
            foreach (var d in result.Damaged.Take(15))
                sb.Append($"\n  {d.UnitLine}  ->  {d.RemoteLine}");
            if (result.Damaged.Count > 15)
                sb.Append($"\n  ...and {result.Damaged.Count - 15:N0} more (Copy report lists them all).");
        }
        sb.Append("\n\nIf you renamed or moved sounds, or changed the playlist, since the last sync, those show up here as differences too. " +
                  "Sync again first, then check. If the same entries are damaged after a fresh sync, tell BELTELIX support which ones (Copy report).");
        return (summaryText, sb.ToString());
    }

    /// <summary>
    /// The note added when the unit's list is the ordered list built from the playlist.
    /// </summary>
    private static string NoteAboutOrderedList(RemoteListResult result)
    {
        // The note is chosen from the file name's prefix alone.
        return result.UnitListName.StartsWith("OrderedList", StringComparison.OrdinalIgnoreCase)
            ? " This is the list built from your playlist, so it only has the sounds you've added to the playlist; sounds on the unit that aren't in it aren't sent to the remote."
            : "";
    }

    /// <summary>The full report for support, listing every damaged entry.</summary>
    public static string BuildReport(RemoteListResult result, string appVersion, DateTime when)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"SelsaRa+ remote list check - {when:yyyy-MM-dd HH:mm:ss} - {appVersion}");
        sb.AppendLine($"Compared the remote's sound.db with the unit's {result.UnitListName}.");
        sb.AppendLine($"Unit: {result.UnitLineCount:N0} lines, {result.UnitEntryCount:N0} sounds. Remote: {result.RemoteLineCount:N0} lines, {result.RemoteIntactEntryCount:N0} complete entries, about {result.RemoteCommaEntryCount:N0} counted.");
        sb.AppendLine($"Damaged: {result.Damaged.Count:N0} (lost the sound number: {result.LostIdCount:N0}). Missing: {result.MissingCount:N0}. Extra: {result.ExtraCount:N0}. Looks out of date: {(result.LooksOutOfDate ? "yes" : "no")}. Cut off: {(result.Truncated ? $"yes, the last {result.TailMissingCount:N0} lines are missing" : "no")}.");
        foreach (var d in result.Damaged)
            sb.AppendLine($"  {d.UnitLine}  ->  {d.RemoteLine}");
        return sb.ToString();
    }
}
