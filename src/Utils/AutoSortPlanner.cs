/*
 * Builds a plan for Auto Sort without touching the disk: the folder moves that put each sound file
 * under folders taken from its library entry, together with counts and the folders to create. Each
 * file is matched in up to three tries: its exact name without extension, then its name with the
 * prefix stripped and sanitized, then a checksum identity. A file that none of these match is
 * unresolved. The taken paths and known folders build up across the loop, so the order of
 * eligibleFiles decides which file gets renamed and which file's plan lists a new folder.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Plans where Auto Sort moves each sound on the unit, from the sound library's categories.
/// </summary>
public static class AutoSortPlanner
{
    public static AutoSortPlan Build(string soundsRoot, IReadOnlyList<string> eligibleFiles, IReadOnlyList<string> existingFiles, IReadOnlyList<string> existingFolders, IReadOnlyList<SoundLibraryEntry> library, AutoSortMode mode, IReadOnlyDictionary<string, IReadOnlyList<ChecksumIdentity>>? identities = null)
    {
        // Both indexes ignore case and map each key to every library entry that has it, because
        // several entries can share a name.
        var byName = Index(library, entry => Key(entry.FileName));
        var bySimilarName = Index(library, entry => SimilarKey(entry.FileName));
        var folders = new HashSet<string>(existingFolders, StringComparer.OrdinalIgnoreCase);
        // Seeded with the files already on the unit and compared without regard to case, as on
        // FAT, so a planned target never lands on an existing path.
        var taken = new HashSet<string>(existingFiles, StringComparer.OrdinalIgnoreCase);
        var moves = new List<AutoSortMove>();
        var fuzzy = new List<AutoSortFuzzyMatch>();
        var byChecksum = new List<AutoSortChecksumMatch>();
        var unresolved = new List<string>();
        var foldersToCreate = new List<string>();
        int matched = 0, ambiguous = 0, inPlace = 0, renamed = 0;

        foreach (var file in eligibleFiles)
        {
            string name = Path.GetFileName(file);
            string? checksumName = null;
            bool similar = false;
            if (!byName.TryGetValue(Key(name), out var entries))
            {
                // The similar-name match is tried only when the exact one fails. When it also
                // fails, TryGetValue leaves entries null.
                similar = bySimilarName.TryGetValue(SimilarKey(name), out entries);
                if (!similar && identities is not null && identities.TryGetValue(file, out var found))
                {
                    // The checksum route is used only when neither name matches. Of the file's
                    // identities, the first whose catalog name is an exact library key wins.
                    var identity = found.FirstOrDefault(i => byName.ContainsKey(Key(i.CatalogFileName)));
                    if (identity is not null)
                    {
                        checksumName = identity.CatalogFileName;
                        entries = byName[Key(identity.CatalogFileName)];
                    }
                }
            }

            if (entries is null)
            {
                unresolved.Add(file);
                continue;
            }

            // Entries that lead to the same folder collapse into one destination, so duplicates in
            // one category are not ambiguous.
            var destinations = entries.Select(entry => Folder(soundsRoot, entry, mode)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Folders are compared as strings, so file paths must be in the same form as the ones
            // built from soundsRoot.
            string? current = Path.GetDirectoryName(file);
            // A file already in one of its possible folders stays, even when its name fits several.
            if (destinations.Any(folder => string.Equals(folder, current, StringComparison.OrdinalIgnoreCase)))
            {
                matched++;
                inPlace++;
                continue;
            }

            // An ambiguous file is neither moved nor counted as matched or unresolved. It only
            // adds to AmbiguousCount.
            if (destinations.Count > 1)
            {
                ambiguous++;
                continue;
            }

            matched++;
            string destination = destinations[0];
            // Similar and checksum matches exclude each other. With several entries behind one
            // folder, the first entry's name is the one reported.
            if (similar)
                fuzzy.Add(new AutoSortFuzzyMatch(file, entries[0].FileName, destination));
            if (checksumName is not null)
                byChecksum.Add(new AutoSortChecksumMatch(file, checksumName, destination));

            string target = Path.Combine(destination, name);
            // For example, if Root/Birds/Owl.wav is taken, the file goes to Root/Birds/Owl
            // (2).wav. Targets planned earlier in the loop count as taken too.
            if (taken.Contains(target))
            {
                target = Path.Combine(destination, NextFreeName(destination, name, taken));
                renamed++;
            }

            taken.Add(target);
            moves.Add(new AutoSortMove(file, target));
            // A new category is listed before its new sub-category.
            var newFolders = new List<string>();
            // The loop walks up from the destination until it reaches soundsRoot or a folder that
            // is already known, and Add marks each new one. For root S and destination
            // S/Birds/Owls, the list becomes [S/Birds, S/Birds/Owls], with the parent first.
            for (string? folder = destination; folder is not null && folder.Length > soundsRoot.Length && folders.Add(folder); folder = Path.GetDirectoryName(folder))
                newFolders.Insert(0, folder);
            foldersToCreate.AddRange(newFolders);
        }

        return new AutoSortPlan
        {
            Moves = moves,
            TotalSoundFiles = eligibleFiles.Count,
            MatchedCount = matched,
            UnsortedCount = unresolved.Count,
            AmbiguousCount = ambiguous,
            FuzzyMatches = fuzzy,
            ChecksumMatches = byChecksum,
            UnresolvedFiles = unresolved,
            AlreadyInPlaceCount = inPlace,
            RenamedCount = renamed,
            FoldersToCreate = foldersToCreate,
        };
    }

    /// <summary>The name without its extension: the library and the unit may hold a sound in different formats.</summary>
    private static string Key(string fileName) => Path.GetFileNameWithoutExtension(fileName).Trim();

    /// <summary>The name without its library prefix, in the form the card can hold.</summary>
    private static string SimilarKey(string fileName) => Key(DeviceFileNameValidator.SanitizeFileName(FileNamePrefixStripper.Strip(fileName)));

    private static Dictionary<string, List<SoundLibraryEntry>> Index(IReadOnlyList<SoundLibraryEntry> library, Func<SoundLibraryEntry, string> key)
    {
        var index = new Dictionary<string, List<SoundLibraryEntry>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in library)
        {
            if (!index.TryGetValue(key(entry), out var list))
                index[key(entry)] = list = [];
            list.Add(entry);
        }

        return index;
    }

    /// <summary>
    /// Species: Category/SubCategory. Producer: Producer/Category. Empty parts are left out.
    /// </summary>
    private static string Folder(string soundsRoot, SoundLibraryEntry entry, AutoSortMode mode)
    {
        // Blank parts are skipped, so an entry with neither part maps to soundsRoot itself. Each
        // part is trimmed and then sanitized, so "Birds: Owls " becomes "Birds_ Owls".
        string[] parts = mode == AutoSortMode.Producer ? [entry.Producer, entry.Category] : [entry.Category, entry.SubCategory];
        return Path.Combine([soundsRoot, .. parts.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => DeviceFileNameValidator.SanitizeFileName(part.Trim()))]);
    }

    /// <summary>
    /// <paramref name="fileName"/>, or the first "name (2).ext", "name (3).ext"… whose full path in <paramref name="folder"/> is not taken.
    /// </summary>
    public static string NextFreeName(string folder, string fileName, ISet<string> taken)
    {
        // The loop first tests the name unchanged. With Owl.wav and Owl (2).wav taken, it returns
        // Owl (3).wav, and the set's own comparer decides what counts as taken.
        string name = Path.GetFileNameWithoutExtension(fileName), extension = Path.GetExtension(fileName);
        string candidate = fileName;
        for (int n = 2; taken.Contains(Path.Combine(folder, candidate)); n++)
            candidate = $"{name} ({n}){extension}";
        return candidate;
    }
}
