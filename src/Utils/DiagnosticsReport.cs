/*
 * Builds the text of the diagnostics report from values the caller passes in. The clock, the
 * system strings and the unit's health are all arguments, so the output depends only on them and
 * on the two log files read at the end. The report has a header, then the unit section, then the
 * tails of the error log and the sound-check log. When no unit is given, the unit section is a
 * single line. Otherwise each health field prints a fallback note when its value is missing.
 */
using System.Reflection;
using System.Text;
using SelsaRa.App.Services;

namespace SelsaRa.App.Utils;

/// <summary>
/// The plain-text diagnostics summary the user copies for support: program and system, the connected
/// unit's health, and the end of the error and sound-check logs.
/// </summary>
public static class DiagnosticsReport
{
    /// <summary>
    /// Prefers the entry assembly's informational version, then this assembly's numeric version,
    /// then "unknown". The first step is skipped when there is no entry assembly.
    /// </summary>
    public static string AppVersion() =>
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(DiagnosticsReport).Assembly.GetName().Version?.ToString()
        ?? "unknown";

    public static string Build(
        string appVersion,
        string osDescription,
        string runtimeDescription,
        double uiScale,
        DeviceHealth? device,
        string errorLogPath,
        DateTime now,
        int maxLogChars,
        string soundCheckLogPath)
    {
        var text = new StringBuilder();
        // The time comes from the caller rather than the clock and prints in a fixed 24-hour
        // format.
        text.AppendLine($"Diagnostics report, {now:yyyy-MM-dd HH:mm:ss}");
        text.AppendLine($"Version: {appVersion}");
        text.AppendLine($"OS: {osDescription}");
        text.AppendLine($"Runtime: {runtimeDescription}");
        // "0.##" drops trailing zeros: 1.25 prints as 1.25, 1.5 as 1.5 and 2.0 as 2.
        text.AppendLine($"UI scale: {uiScale:0.##}");
        text.AppendLine();

        if (device is null)
        {
            text.AppendLine("Unit: none connected");
        }
        else
        {
            text.AppendLine($"Unit: {device.Model} ({device.VolumeLabel})");
            // Without usage, the stored error is printed, or "unknown error" when that is null
            // too.
            text.AppendLine(device.Usage is { } usage
                ? $"Sounds: {usage.FileCount:N0} of {device.MaxFiles:N0}, {usage.PrimaryCategoryCount:N0} categories, {usage.SubcategoryCount:N0} sub-categories; {CardCheck.FormatBytes(usage.FreeBytes)} free of {CardCheck.FormatBytes(usage.TotalBytes)}"
                : $"Sounds: couldn't be counted ({device.UsageError ?? "unknown error"})");
            // A nullable bool gives three results: true is present, false is missing, and null
            // means it couldn't be read.
            text.AppendLine($"Playlist: {(device.PlaylistExists is bool exists ? exists ? "present" : "missing" : "couldn't be read")}");
            text.AppendLine($"Playlist entries not on the unit: {Count(device.UnresolvedPlaylistEntries)}");
            text.AppendLine($"Files the unit can't play: {Count(device.IncompatibleFiles)}");
            // Prints "not run" without a heal summary, "nothing to repair" when the heal changed
            // nothing, and otherwise the list of repairs.
            text.AppendLine($"Self-heal: {(device.Heal is null ? "not run" : device.Heal.ChangedAnything ? Describe(device.Heal) : "nothing to repair")}");
            // Every dirty state except NotAvailable prints under its enum name.
            text.AppendLine($"Dirty flag: {(device.VolumeDirty == VolumeDirtyState.NotAvailable ? "not available" : device.VolumeDirty.ToString())}");
            if (device.UnitIndex is { } index)
            {
                text.AppendLine($"SoundsList: {(index.SoundsListPresent ? $"{index.SoundsListSounds:N0} sounds" : "missing")}, CRC {index.Crc}");
                // ", ends early" is added only when the OrderedList is present but does not end
                // cleanly.
                text.AppendLine($"OrderedList: {(index.OrderedListPresent ? $"{index.OrderedListSounds:N0} sounds in {index.OrderedListCategories:N0} categories{(index.OrderedListEndsCleanly ? "" : ", ends early")}" : "missing")}");
                // A missing actual count prints as "none", and the first-difference clause is left
                // out when there is no differing line.
                if (index.Check is { } check)
                    text.AppendLine($"OrderedList check: expected {check.ExpectedLines:N0} lines, found {(check.ActualLines is int actual ? actual.ToString("N0") : "none")}{(check.FirstDifferentLine is int line ? $", first difference at line {line:N0}" : "")}");
                if (index.Bin is { } bin)
                    text.AppendLine($"SoundsList.bin: {bin}");
            }
            else
            {
                text.AppendLine("Unit index: couldn't be read");
            }

            text.AppendLine(device.Card is { } card ? $"Card: {card.Describe()}. {card.Headline}" : "Card: not available");
            // Each card finding goes on its own line, indented two spaces under the card line.
            if (device.Card is { } result)
                foreach (var finding in result.Findings)
                    text.AppendLine($"  {finding.Severity}: {finding.Text}");
            text.AppendLine(device.Fragmentation is { } f
                ? $"Fragmentation: {f.FilesChecked:N0} files checked, {f.InOnePiece:N0} in one piece, {f.InTwoToFourPieces:N0} in 2-4, {f.InFiveOrMorePieces:N0} in 5 or more (most {f.MostPieces:N0}); {f.LargeFilesSplit:N0} of {f.LargeFilesChecked:N0} large files split; {f.Unreadable:N0} unreadable"
                : "Fragmentation: not available");
        }

        // Both log tails are added whether or not a unit is connected.
        AppendLogTail(text, "Error log", errorLogPath, maxLogChars);
        AppendLogTail(text, "Sound check log", soundCheckLogPath, maxLogChars);
        return text.ToString();
    }

    /// <summary>
    /// Shared by the unresolved and incompatible counts: null means the check didn't run.
    /// </summary>
    private static string Count(int? value) => value is int count ? count.ToString("N0") : "couldn't be checked";

    /// <summary>
    /// Joins one phrase per repair flag, in a fixed order, with commas.
    /// </summary>
    private static string Describe(Models.DeviceHealSummary heal)
    {
        var parts = new List<string>();
        if (heal.RestoredPlaylistFromStash) parts.Add("restored the playlist from its saved copy");
        if (heal.RenamedFilesOrFolders) parts.Add("renamed files or folders");
        if (heal.DroppedIncompatibleEntries) parts.Add("dropped playlist entries the unit can't play");
        if (heal.DroppedUnresolvedEntries) parts.Add("dropped playlist entries not on the unit");
        if (heal.RepairedIncompleteOrderedList) parts.Add("removed an incomplete OrderedList.txt");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// The last <paramref name="maxChars"/> characters of a log, or a note that it is empty or can't be read.
    /// </summary>
    private static void AppendLogTail(StringBuilder text, string title, string path, int maxChars)
    {
        text.AppendLine();
        text.AppendLine($"--- {title} ({path}) ---");
        try
        {
            // A log that doesn't exist prints as "(empty)".
            if (!File.Exists(path))
            {
                text.AppendLine("(empty)");
                return;
            }

            // ReadWrite sharing lets the file open while another writer, such as ErrorLog, still
            // holds it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            string content = reader.ReadToEnd();
            // Keeps the last maxChars characters behind an ellipsis: with maxChars 5, "abcdefgh"
            // prints as "…defgh". The whole file is read into memory first.
            text.AppendLine(content.Length > maxChars ? "…" + content[^maxChars..] : content);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read errors become a note, so the report still builds.
            text.AppendLine($"(couldn't be read: {ex.Message})");
        }
    }
}
