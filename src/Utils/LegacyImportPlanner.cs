using System.Text.RegularExpressions;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Turns a legacy unit's scan into the plan of what will be written to the card: one parent category named
/// after the unit, a folder per category of its categories file (sounds in no category go straight into the
/// parent), each sound once per category it is listed in.
/// </summary>
public static class LegacyImportPlanner
{
    private static readonly Regex Numbered = new(@"^(\d{3}) ", RegexOptions.Compiled);

    /// <summary>Category names on the unit are at most this long.</summary>
    private const int MaxFolderName = 32;

    /// <param name="preserveFileNames">Keep each file's name as on the old unit, number included; otherwise the
    /// leading number is dropped (kept when the shorter name is already used in that folder).</param>
    /// <param name="recordsStartAtZero">The categories file counts sounds from 0 (units that number by list
    /// position), so its 000 is the file numbered 001.</param>
    public static LegacyImportPlan Plan(string unitLabel, IReadOnlyList<LegacySourceFile> files, LegacyCategoriesParse? categories, bool preserveFileNames, bool recordsStartAtZero)
    {
        int unnumbered = 0, unsupported = 0;
        var byNumber = new SortedDictionary<int, LegacySourceFile>();
        foreach (var file in files)
        {
            string extension = Path.GetExtension(file.Name);
            // The unit's categories file and other text files are not sounds.
            if (extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)) continue;
            if (!AudioFormats.CompatibleExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase)
                && !extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            {
                unsupported++;
                continue;
            }

            var match = Numbered.Match(file.Name);
            if (!match.Success)
            {
                unnumbered++;
                continue;
            }

            // Two files with one number: the first in the list keeps it.
            byNumber.TryAdd(int.Parse(match.Groups[1].Value), file);
        }

        var folders = new List<(string? Name, List<PlannedLegacySound> Sounds, HashSet<string> Names)>();
        var filed = new HashSet<int>();
        int missing = 0;
        foreach (var category in categories?.Categories ?? [])
        {
            string name = FolderName(category.Name);
            var folder = folders.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (folder.Sounds is null)
            {
                folder = (name, [], new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                folders.Add(folder);
            }

            foreach (var id in category.Ids)
            {
                int number = int.Parse(id) + (recordsStartAtZero ? 1 : 0);
                if (!byNumber.TryGetValue(number, out var file))
                {
                    missing++;
                    continue;
                }

                if (folder.Sounds.Any(s => s.SourceName == file.Name))
                    continue;
                folder.Sounds.Add(Sound(file, preserveFileNames, folder.Names));
                filed.Add(number);
            }
        }

        folders.RemoveAll(f => f.Sounds.Count == 0);
        bool hasCategories = folders.Count > 0;
        var loose = (Name: (string?)null, Sounds: new List<PlannedLegacySound>(), Names: new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        foreach (var (number, file) in byNumber)
        {
            if (!filed.Contains(number))
                loose.Sounds.Add(Sound(file, preserveFileNames, loose.Names));
        }

        if (loose.Sounds.Count > 0)
            folders.Add(loose);

        // Units that number by list position follow the file numbers here; they agree only when the
        // numbers run 1, 2, 3… without gaps and every file is numbered.
        bool mismatch = recordsStartAtZero
            && (unnumbered > 0 || byNumber.Keys.Select((number, index) => number != index + 1).Any(differs => differs));

        return new LegacyImportPlan
        {
            ParentName = FolderName(unitLabel),
            Folders = folders.Select(f => new PlannedLegacyFolder(f.Name, f.Sounds)).ToList(),
            TotalSounds = folders.Sum(f => f.Sounds.Count),
            HasCategories = hasCategories,
            MissingReferences = missing,
            NumberingMismatch = mismatch,
            SkippedUnnumbered = unnumbered,
            SkippedUnsupported = unsupported,
        };
    }

    private static PlannedLegacySound Sound(LegacySourceFile file, bool preserveFileNames, HashSet<string> takenNames)
    {
        bool convert = !AudioFormats.CompatibleExtensions.Contains(Path.GetExtension(file.Name), StringComparer.OrdinalIgnoreCase);
        string name = convert ? Path.ChangeExtension(file.Name, ".wav") : file.Name;
        string shortName = Numbered.Replace(name, string.Empty).Trim();
        if (!preserveFileNames && Path.GetFileNameWithoutExtension(shortName).Length > 0 && !takenNames.Contains(shortName))
            name = shortName;
        takenNames.Add(name);
        return new PlannedLegacySound(file.Name, name, convert, file.Length);
    }

    /// <summary>
    /// A category name the unit accepts: characters other than letters, digits, spaces, &amp; and - become
    /// spaces, runs of spaces are collapsed, and it is cut to 32 characters.
    /// </summary>
    private static string FolderName(string name)
    {
        string cleaned = new(name.Select(c => char.IsLetterOrDigit(c) || c is '&' or '-' ? c : ' ').ToArray());
        cleaned = Regex.Replace(cleaned, " {2,}", " ").Trim();
        return cleaned.Length > MaxFolderName ? cleaned[..MaxFolderName].TrimEnd() : cleaned;
    }
}
