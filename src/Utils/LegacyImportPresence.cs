namespace SelsaRa.App.Utils;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Which of a plan's sounds are already on the app's destination, exactly as they'd be written.
/// </summary>
/// <remarks>
/// The preflight subtracts these from what it has to fit, so re-running an import that already
/// completed doesn't ask for room a second time. Matching is a filename plus a size check, with no
/// content compare.
/// </remarks>
public static class LegacyImportPresence
{
    /// <summary>
    /// Whether a file of <paramref name="existingLength"/> is a copy of the planned sound. A converted
    /// sound, or any <c>.wav</c>, can't be matched on size against its source, so for those any
    /// non-empty file counts; anything else must be exactly as long as the source. A 0-byte file
    /// never matches.
    /// </summary>
    public static bool IsSameFile(
        long existingLength, string destName, bool needsConversion, long sourceLength) =>
        existingLength > 0
        && (needsConversion
            || Path.GetExtension(destName).Equals(".wav", StringComparison.OrdinalIgnoreCase)
            || existingLength == sourceLength);

    /// <summary>
    /// Every sound of <paramref name="plan"/> that already exists at the path it would be written to
    /// under <paramref name="soundsRoot"/>.
    /// </summary>
    public static HashSet<PlannedLegacySound> Find(LegacyImportPlan plan, string soundsRoot)
    {
        // Empty when nothing is already in place, which makes the preflight count every sound as
        // still to be written.
        var found = new HashSet<PlannedLegacySound>();
        var parent = Path.Combine(soundsRoot, plan.ParentName);
        // If the plan's parent folder is missing, nothing can be in place, so the per-folder
        // checks are skipped.
        if (!Directory.Exists(parent))
        {
            return found;
        }

        foreach (var folder in plan.Folders)
        {
            // A folder with no name puts its sounds straight into the parent folder.
            var dir = folder.Name is null ? parent : Path.Combine(parent, folder.Name);
            if (!Directory.Exists(dir))
            {
                continue;
            }

            foreach (var s in folder.Sounds)
            {
                var path = Path.Combine(dir, s.DestName);
                var info = new FileInfo(path);
                // The file must exist and pass the same size rule the preflight relies on; a
                // 0-byte leftover is written again.
                if (info.Exists && IsSameFile(info.Length, s.DestName, s.NeedsConversion, s.SourceLength))
                {
                    found.Add(s);
                }
            }
        }

        return found;
    }
}
