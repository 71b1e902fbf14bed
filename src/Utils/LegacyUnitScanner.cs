namespace SelsaRa.App.Utils;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SelsaRa.App.Models;

/// <summary>
/// One legacy unit found mounted, with its file list and its categories definition already parsed —
/// everything the import planning needs next, except the card it would import into.
/// </summary>
public sealed record LegacyUnitScan(
    LegacyUnitProfile Profile,
    string DriveRoot,
    string StorageRoot,
    IReadOnlyList<LegacySourceFile> Files,
    string? CategoriesFilePath,
    LegacyCategoriesParse? Categories);

/// <summary>
/// Finds a connected legacy unit's storage folder and reads its flat file list, plus the categories
/// definition.
/// </summary>
/// <remarks>
/// Hidden and system files are skipped, matching what an ordinary directory listing shows.
/// </remarks>
public static class LegacyUnitScanner
{
    /// <summary>
    /// Sound files start with a 3-digit id and a space (<c>001 S2.wav</c>); a folder with none of
    /// them isn't a unit's storage folder.
    /// </summary>
    private static readonly Regex NumberedSoundName = new(@"^\d{3} ", RegexOptions.Compiled);

    /// <summary>
    /// Scans <paramref name="driveRoot"/> for <paramref name="profile"/>'s storage folder, trying
    /// each of <paramref name="profile"/>.<see cref="LegacyUnitProfile.StorageFolders"/> in turn, or
    /// <c>null</c> if none of them holds the unit's sounds.
    /// </summary>
    public static LegacyUnitScan? Scan(string driveRoot, LegacyUnitProfile profile)
    {
        // Folders are tried in profile order, and the first one that holds sound-shaped files
        // wins, so order in the profile decides between two candidates.
        foreach (var name in profile.StorageFolders)
        {
            //An empty name means the unit keeps its sounds at the drive root.
            var candidate = name.Length == 0 ? driveRoot : Path.Combine(driveRoot, name);
            // A missing folder is skipped rather than ending the scan.
            if (!Directory.Exists(candidate))
            {
                continue;
            }

            // A folder that exists but holds no sound files gives null here, and the next name is
            // tried.
            var scan = ScanFolder(candidate, driveRoot, profile);
            if (scan is not null)
            {
                return scan;
            }
        }

        return null;
    }

    private static LegacyUnitScan? ScanFolder(string storagePath, string driveRoot, LegacyUnitProfile profile)
    {
        // Both lists are filled from the same pass, so they contain the same non-hidden files in
        // the same order.
        var files = new List<LegacySourceFile>();
        var fileNames = new List<string>();

        foreach (var info in new DirectoryInfo(storagePath).EnumerateFiles())
        {
            // A file that is either hidden or system is skipped.
            if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
            {
                continue;
            }

            files.Add(new LegacySourceFile(info.Name, info.Length));
            fileNames.Add(info.Name);
        }

        //No sound-shaped file at all means this folder doesn't count, even if its name matched.
        if (!files.Any(f => NumberedSoundName.IsMatch(f.Name)))
        {
            return null;
        }

        // Category candidates come only from the visible files listed above, so a hidden
        // categories file is never read.
        var (categoriesPath, categories) = ParseCategories(storagePath, fileNames, profile.Categories);

        return new LegacyUnitScan(profile, driveRoot, storagePath, files, categoriesPath, categories);
    }

    private static (string? Path, LegacyCategoriesParse? Parsed) ParseCategories(
        string storagePath, List<string> fileNames, LegacyCategoriesRule rule)
    {
        //EnumerateFiles' order is whatever the filesystem returns, so candidates are ordered here.
        IEnumerable<string> candidates = rule switch
        {
            LegacyCategoriesRule.None => [],
            LegacyCategoriesRule.ExactOnly =>
                fileNames.Where(n => n.Equals("categories.txt", StringComparison.OrdinalIgnoreCase)),
            //Exact "categories.txt" first, then other "categori"-prefixed .txt names alphabetically.
            LegacyCategoriesRule.PrefixOrExact => fileNames
                .Where(n => n.StartsWith("categori", StringComparison.OrdinalIgnoreCase)
                    && n.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(n => n.Equals("categories.txt", StringComparison.OrdinalIgnoreCase))
                .ThenBy(n => n, StringComparer.OrdinalIgnoreCase),
            //Any .txt file, in reverse alphabetical order; the first non-empty one wins.
            LegacyCategoriesRule.AnyTxt => fileNames
                .Where(n => n.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(n => n, StringComparer.OrdinalIgnoreCase),
            _ => [],
        };

        // The first candidate that reads and holds at least one id is used; later ones are never
        // opened.
        foreach (var fileName in candidates)
        {
            var path = Path.Combine(storagePath, fileName);
            LegacyCategoriesParse parsed;
            try
            {
                // Only IO and permission failures are caught; a failure thrown by the parser
                // itself propagates.
                parsed = LegacyCategoriesFile.Parse(File.ReadAllLines(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The failure is logged and the next candidate is tried, so one unreadable file
                // doesn't drop categories altogether.
                ErrorLog.Write("Legacy import: reading a categories file", ex);
                continue;
            }

            //A file with no ids in any category falls through to the next candidate: a
            //present-but-empty categories file isn't better than a missing one.
            if (parsed.Categories.Any(c => c.Ids.Count > 0))
            {
                return (path, parsed);
            }
        }

        // Both null when no candidate qualifies, including under the None rule.
        return (null, null);
    }
}
