using System;
using System.Collections.Generic;
using System.Linq;

namespace SelsaRa.App.Models;

/// <summary>
/// One reported finding from the sound file integrity check - a file that's worth
/// a look, that we couldn't compare, or a heads-up about its format.
/// </summary>
public sealed record SoundIntegrityIssue(string RelativePath, string Detail);

/// <summary>
/// Progress update from the async sound integrity check, passed as a small immutable value.
/// </summary>
public sealed record SoundCheckProgress(int PercentComplete, string StatusText);

/// <summary>
/// Outcome of comparing the audio the unit holds against what the BELTELIX software
/// expects for the same layout.
/// </summary>
public sealed class SoundIntegrityReport
{
    /// <summary>Files found on the connected unit.</summary>
    public int FilesOnUnit { get; init; }

    /// <summary>Files whose checksum matches the BELTELIX catalog.</summary>
    public int Verified { get; init; }

    /// <summary>Files with exactly the same audio as the catalog's file, differing only
    /// in packaging (padding or metadata).</summary>
    public IReadOnlyList<SoundIntegrityIssue> SameAudio { get; init; } = [];

    /// <summary>Same name and size as the catalog's file, but the audio differs.</summary>
    public IReadOnlyList<SoundIntegrityIssue> PossiblyDamaged { get; init; } = [];

    /// <summary>Same catalog name, but the size doesn't match the catalog - worth a
    /// look, though it can just be a different copy of the same sound.</summary>
    public IReadOnlyList<SoundIntegrityIssue> SizeDiffers { get; init; } = [];

    /// <summary>Files there was a problem reading from the unit.</summary>
    public IReadOnlyList<SoundIntegrityIssue> Unreadable { get; init; } = [];

    /// <summary>Files the catalog can't vouch for, which got a format check instead.</summary>
    public int FormatChecked { get; init; }

    /// <summary>Files whose format may not play correctly on the unit (sample rate,
    /// bit depth, channels or header).</summary>
    public IReadOnlyList<SoundIntegrityIssue> HeadsUp { get; init; } = [];

    /// <summary>Entries in the catalog, in total.</summary>
    public int CatalogFiles { get; init; }

    /// <summary>Catalog entries that have an audio checksum.</summary>
    public int CatalogAudioHashes { get; init; }

    /// <summary>Files whose name isn't in the catalog, e.g. the user's own sounds.</summary>
    public int NotInCatalog { get; init; }

    /// <summary>Files with a catalog name but no checksum, counted by reason.
    /// Empty rather than null when everything is covered.</summary>
    public IReadOnlyDictionary<string, int> NotCovered { get; init; } = new Dictionary<string, int>();
    /// <summary>
    /// Sum of every reason's count; zero when NotCovered is empty.
    /// </summary>
    public int NotCoveredCount => NotCovered.Values.Sum();

    public bool WasCancelled { get; init; }

    /// <summary>How much audio was actually read.</summary>
    public long BytesChecked { get; init; }
    public TimeSpan Elapsed { get; init; }

    /// <summary>At least one file needs attention with the unit - damaged, mislabelled as to
    /// size, unreadable, or in a format the unit may play badly. Fine-only notes like <see cref="NotInCatalog"/>
    /// deliberately don't count.</summary>
    public bool HasFindings => PossiblyDamaged.Count + SizeDiffers.Count + Unreadable.Count + HeadsUp.Count > 0;

    /// <summary>The short version shown on screen: one line per outcome that's worth reading.
    /// The per-file detail lives in <see cref="BuildDetailedSummary"/>.</summary>
    public string BuildSummary()
    {
        var lines = new List<string>();

        if (WasCancelled)
            lines.Add("Check cancelled - these results are partial.");

        // Only one line is written, so the same-audio count is folded in here instead of getting a
        // line of its own.
        lines.Add(SameAudio.Count > 0
            ? $"{Verified:N0} sound file{Plural(Verified)} match BELTELIX checksums, {SameAudio.Count:N0} other{Plural(SameAudio.Count)} match audio content exactly."
            : $"{Verified:N0} sound file{Plural(Verified)} match BELTELIX checksums.");

        // Files not in the catalog and files without a checksum get one shared line on screen; the
        // detailed summary separates them.
        if (NotInCatalog + NotCoveredCount > 0)
            lines.Add("Some sounds were not evaluated as they may not be BELTELIX sound files.");

        // De-dupe across the fault rows so a file listed in more than one is named once.
        var faults = new[] { PossiblyDamaged, SizeDiffers, Unreadable }
            .SelectMany(g => g).GroupBy(i => i.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        var faultPaths = faults.Select(i => i.RelativePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A file already named as a fault isn't repeated as a heads-up.
        var heads = HeadsUp
            .Where(h => !faultPaths.Contains(h.RelativePath))
            .GroupBy(i => i.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        if (faults.Count > 0)
            lines.Add("Some files may be damaged, incomplete or couldn't be read: " + NamesOf(faults));
        if (heads.Count > 0)
            lines.Add("These look intact, but are in a format the unit may not play correctly (Copy report says why): " + NamesOf(heads));

        // The nothing-wrong line only belongs when the data is complete - a cancelled check has already said it's partial.
        if (faults.Count == 0 && !WasCancelled)
            lines.Add("No corrupt files detected.");

        // Joined with a bare newline rather than Environment.NewLine; BuildReportText swaps these
        // for the platform's line ending when pasting.
        return string.Join("\n", lines);
    }

    /// <summary>The same findings spelled out in full, paths and all.</summary>
    public string BuildDetailedSummary()
    {
        var lines = new List<string>();

        if (WasCancelled)
            lines.Add("Check cancelled - these results are partial.");

        lines.Add($"{Verified:N0} sound file{Plural(Verified)} match BELTELIX's checksums exactly.");

        if (SameAudio.Count > 0)
            lines.Add($"{SameAudio.Count:N0} more have exactly the same audio as BELTELIX's file and only differ in packaging (padding or metadata). They're fine.");
        if (PossiblyDamaged.Count > 0)
            lines.Add($"{PossiblyDamaged.Count:N0} may be damaged (same name and size as BELTELIX's file, but the audio is different): {NamesOf(PossiblyDamaged)}");
        if (SizeDiffers.Count > 0)
            lines.Add($"{SizeDiffers.Count:N0} differ in size from BELTELIX's file. That can be a different version of the sound or an incomplete copy: {NamesOf(SizeDiffers)}");
        if (Unreadable.Count > 0)
            lines.Add($"{Unreadable.Count:N0} couldn't be read from the unit: {NamesOf(Unreadable)}");

        if (NotInCatalog > 0)
            lines.Add($"{NotInCatalog:N0} aren't in BELTELIX's list (your own sounds, or renamed).");
        if (NotCoveredCount > 0)
        {
            // Reasons with the most files come first, e.g. "5 MP3, 2 OGG".
            var why = string.Join(", ", NotCovered.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Value:N0} {kv.Key}"));
            lines.Add($"{NotCoveredCount:N0} can't be checked because BELTELIX has no checksum for that format ({why}).");
        }
        if (FormatChecked > 0)
            lines.Add(HeadsUp.Count == 0
                ? $"Format check: the {FormatChecked:N0} file{Plural(FormatChecked)} BELTELIX's list can't vouch for look fine for the unit (sample rate, bit depth, channels and header)."
                : $"Format check: {HeadsUp.Count:N0} of the {FormatChecked:N0} file{Plural(FormatChecked)} BELTELIX's list can't vouch for may not play right on the unit: {NamesOf(HeadsUp)}");

        // Goes by HasFindings rather than the de-duplicated faults, so a heads-up also removes
        // this line.
        if (!HasFindings && !WasCancelled)
            lines.Add("Nothing looks wrong.");

        return string.Join("\n", lines);
    }

    /// <summary>The whole check as plain text, for pasting into a support form - every finding with its path and
    /// reasoning, plus when and where it was run.</summary>
    public string BuildReportText(string deviceName, string appVersion)
    {
        var text = new System.Text.StringBuilder();
        text.AppendLine($"SelsaRa+ {appVersion} - sound file check");
        text.AppendLine($"Unit: {deviceName}");
        // Elapsed is rounded to whole seconds, so a check shorter than half a second shows as 0 s.
        text.AppendLine($"Sound files on the unit: {FilesOnUnit:N0} ({Utils.ByteSizeFormatter.Format(BytesChecked)} checked in {Elapsed.TotalSeconds:N0} s){(WasCancelled ? " - CANCELLED, partial" : string.Empty)}");
        text.AppendLine();
        // The detailed summary is built with bare newlines, so they are converted here to match
        // the AppendLine endings around it.
        text.AppendLine(BuildDetailedSummary().Replace("\n", Environment.NewLine));
        // The groups are written in this fixed order whatever the detailed summary says; empty
        // ones are left out by AppendGroup.
        AppendGroup(text, "Same audio, different packaging (fine)", SameAudio);
        AppendGroup(text, "May be damaged (same size, different audio)", PossiblyDamaged);
        AppendGroup(text, "Differ in size from the catalog", SizeDiffers);
        AppendGroup(text, "May not play right on the unit (format check)", HeadsUp);
        AppendGroup(text, "Couldn't be read", Unreadable);
        return text.ToString();
    }

    private static void AppendGroup(System.Text.StringBuilder text, string heading, IReadOnlyList<SoundIntegrityIssue> issues)
    {
        // Returning early keeps an empty group from leaving a heading with nothing under it.
        if (issues.Count == 0)
            return;
        text.AppendLine();
        text.AppendLine($"{heading}:");
        foreach (var issue in issues)
            text.AppendLine($"  {issue.RelativePath} - {issue.Detail}");
    }

    /// <summary>Lists up to six file names and says how many more there are.</summary>
    private static string NamesOf(IReadOnlyList<SoundIntegrityIssue> issues)
    {
        // Only file names are shown here, not folders, so two files with the same name in
        // different folders can look like a repeat; the full paths are in BuildReportText.
        string shown = string.Join(", ", issues.Take(6).Select(i => Path.GetFileName(i.RelativePath)));
        // With nine issues this gives six names followed by " and 3 more"; at six or fewer nothing
        // is added.
        string more = issues.Count > 6 ? $" and {issues.Count - 6:N0} more" : string.Empty;
        return shown + more;
    }

    /// <summary>
    /// Zero counts as plural, giving "0 sound files".
    /// </summary>
    private static string Plural(int count) => count == 1 ? "" : "s";
}
