/*
 * Plans and then carries out removal of the sound library on a connected unit. BuildPlan walks the
 * Sounds folder, listing every file except locked firmware names at its root and every subfolder
 * ordered deepest first, and adds counts from a usage scan and any SolraNex script files. Erase
 * consumes that plan in a fixed order: files, then folders, then scripts when asked, counting
 * deletions and collecting failure messages. If a deletion fails and the relevant root folder has
 * disappeared, the unit is treated as gone and all remaining work is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>What an Erase would remove.</summary>
public sealed record ErasePlan(
    IReadOnlyList<string> Files,
    IReadOnlyList<string> Directories,
    int SoundCount,
    int CategoryCount,
    int SubCategoryCount,
    IReadOnlyList<string> ScriptFiles)
{
    public int SolraNexScriptCount => ScriptFiles.Count;

    /// <summary>
    /// Judged only by the usage scan's sound and category counts, not by the file, folder or script
    /// lists.
    /// </summary>
    public bool IsEmpty => SoundCount == 0 && CategoryCount == 0;

    /// <summary>
    /// Erase uses this as its progress total; for example, 12 files, 3 folders and 4 scripts give
    /// 19 with scripts or 15 without.
    /// </summary>
    public int TotalSteps(bool includeScripts) => Files.Count + Directories.Count
        + (includeScripts ? ScriptFiles.Count : 0);
}

/// <summary>One step of an Erase.</summary>
public readonly record struct EraseProgress(int Done, int Total, string CurrentName);

/// <summary>What an Erase actually removed, and what it could not.</summary>
public sealed record EraseResult(
    int FilesDeleted,
    int FoldersDeleted,
    int ScriptsDeleted,
    IReadOnlyList<string> Failures,
    bool UnitGone)
{
    /// <summary>
    /// A unit that vanished counts as failed even when no failure was recorded.
    /// </summary>
    public bool Succeeded => Failures.Count == 0 && !UnitGone;
}

/// <summary>
/// Removes the Sounds and Script Sounds library from a connected BelteLix VE.
/// </summary>
public static class UnitEraser
{
    public static ErasePlan BuildPlan(ConnectedDevice device)
    {
        DeviceUsageSnapshot usage = device.ScanUsage();

        var files = new List<string>();
        var directories = new List<string>();
        List<string> scripts;

        if (Directory.Exists(device.SoundsPath))
        {
            // Loose root wavs go, except the firmware-locked ones.
            foreach (string wav in Directory.EnumerateFiles(device.SoundsPath))
            {
                // Only the bare file name is compared, ignoring case, so a locked name matches
                // however the device cases it.
                if (!device.Profile.LockedFirmwareFileNames.Contains(
                        Path.GetFileName(wav), StringComparer.OrdinalIgnoreCase))
                {
                    files.Add(wav);
                }
            }

            // AllDirectories reaches every nesting depth, so the loop below also collects files
            // from the whole tree, not just the root.
            foreach (string folder in Directory.EnumerateDirectories(
                         device.SoundsPath, "*", SearchOption.AllDirectories))
            {
                directories.Add(folder);
            }

            foreach (string folder in directories)
            {
                files.AddRange(Directory.EnumerateFiles(folder)); // the odd orphan wav inside a folder
            }
        }

        // Deepest first, so a nested folder is gone before its parent
        directories = directories.OrderByDescending(d => d.Count(
            c => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar)).ToList();

        scripts = new List<string>();
        // An I/O or access error here leaves the plan with no scripts rather than failing the
        // whole plan.
        try { scripts.AddRange(device.EnumerateSolraNexFiles()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* Script Sounds off */ }

        return new ErasePlan(files, directories, usage.FileCount, usage.PrimaryCategoryCount,
                             usage.SubcategoryCount, scripts);
    }

    /// <summary>
    /// <paramref name="progress"/> is reported every 5th item and at the last one.
    /// </summary>
    public static EraseResult Erase(ConnectedDevice device, ErasePlan plan, bool includeScripts,
                                    IProgress<EraseProgress>? progress)
    {
        int total = plan.TotalSteps(includeScripts);
        int done = 0;
        int files = 0, folders = 0, scripts = 0;
        var failures = new List<string>();
        bool unitGone = false;

        // Counts each processed item, deleted or failed, and reports on every multiple of 5 and at
        // the last; a total of 12 reports at 5, 10 and 12, and a total of 0 never reports.
        void Step(string name)
        {
            done++;
            if (done % 5 == 0 || done == total)
            {
                progress?.Report(new EraseProgress(done, total, name));
            }
        }

        // Files go before folders so each folder should already be empty when its turn comes.
        foreach (string file in plan.Files)
        {
            try { DeviceDelete.File(file); files++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failures.Add(Path.GetFileName(file) + " (" + e.Message + ")");
                // A failure combined with a missing Sounds root is taken as the unit
                // disconnecting; the loop stops without calling Step for this item.
                if (!Directory.Exists(device.SoundsPath))
                {
                    unitGone = true;
                    break;
                }
            }
            Step(Path.GetFileName(file));
        }

        if (!unitGone)
        {
            foreach (string directory in plan.Directories)
            {
                try { DeviceDelete.Directory(directory); folders++; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    failures.Add(Path.GetFileName(directory) + " (" + e.Message + ")");
                    if (!Directory.Exists(device.SoundsPath))
                    {
                        unitGone = true;
                        break;
                    }
                }
                Step(Path.GetFileName(directory));
            }
        }

        if (!unitGone && includeScripts)
        {
            foreach (string file in plan.ScriptFiles)
            {
                try { DeviceDelete.File(file); scripts++; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    failures.Add(Path.GetFileName(file) + " (" + e.Message + ")");
                    // Script files live under a different root, so a vanished unit is detected by
                    // checking the SolraNex path rather than Sounds.
                    if (!Directory.Exists(device.SolraNexPath))
                    {
                        unitGone = true;
                        break;
                    }
                }
                Step(Path.GetFileName(file));
            }
        }

        // The counts include only successful deletions, so after an early stop they can be lower
        // than the plan's lists.
        return new EraseResult(files, folders, scripts, failures, unitGone);
    }
}
