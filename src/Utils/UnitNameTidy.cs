/*
 * Renames the unit's sound files to prefix-stripped, sanitised names in two phases. BuildPlan
 * groups sounds by folder, leaves the import folder alone, picks names that clash with nothing,
 * and counts the script references to be updated. Execute moves the files, then rewrites matching
 * SELECT_SOUND lines and rebuilds the playlist from a dictionary of completed renames keyed by old
 * full path. Scripts and playlist are touched only when a move succeeded and the sounds folder
 * still exists.
 */
using SelsaRa.App.Models;
using SelsaRa.App.Services;

namespace SelsaRa.App.Utils;

/// <summary>
/// Renames the unit's sound files to names the unit handles, updating scripts and the playlist.
/// </summary>
public static class UnitNameTidy
{
    private const string ImportFolderName = "ProHunt Imported";

    /// <summary>
    /// Every sound whose name loses its library prefix, except those in the "ProHunt Imported" folder and
    /// those whose new name another file in the same folder already has (or would get).
    /// </summary>
    public static NameTidyPlan BuildPlan(ConnectedDevice device)
    {
        // The trailing separator, together with the one added to each folder below, matches the
        // import folder itself and its subfolders but not a sibling such as "ProHunt Imported2".
        var importRoot = Path.Combine(device.SoundsPath, ImportFolderName) + Path.DirectorySeparatorChar;
        var sounds = device.EnumerateSoundFiles().ToList();
        var renames = new List<NameRename>();
        var skipped = new List<NameSkip>();
        var importFolderLeftAlone = false;
        foreach (var folder in sounds.GroupBy(p => Path.GetDirectoryName(p), StringComparer.OrdinalIgnoreCase))
        {
            if ((folder.Key + Path.DirectorySeparatorChar).StartsWith(importRoot, StringComparison.OrdinalIgnoreCase))
            {
                importFolderLeftAlone = true;
                continue;
            }

            // Seeded with every file in the folder, not only sounds, and grown by each accepted
            // new name. A name held by a file that is itself being renamed still counts as taken,
            // and sorted order decides which of two files wanting one name wins.
            var taken = new HashSet<string>(Directory.EnumerateFiles(folder.Key!).Select(f => Path.GetFileName(f)), StringComparer.OrdinalIgnoreCase);
            foreach (var path in folder.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(path);
                var newName = DeviceFileNameValidator.SanitizeFileName(FileNamePrefixStripper.Strip(name));
                // Skips names the strip and sanitise leave unchanged, and names left with an empty
                // stem such as ".wav".
                if (newName == name || Path.GetFileNameWithoutExtension(newName).Length == 0) continue;
                var relative = Path.GetRelativePath(device.SoundsPath, path);
                if (!taken.Add(newName))
                {
                    skipped.Add(new NameSkip(relative, $"\"{newName}\" is already in this folder"));
                    continue;
                }
                renames.Add(new NameRename(path, Path.Combine(folder.Key!, newName), relative, newName));
            }
        }

        // Each SELECT_SOUND value is resolved to a full path and matched case-insensitively
        // against the old paths; a script counts once however many of its lines match.
        var renamed = renames.Select(r => r.OldPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int scriptsAffected = 0, references = 0;
        foreach (var script in device.EnumerateSolraNexFiles())
        {
            var count = File.ReadLines(script).Select(PhScriptFormat.ParseLine)
                .Count(c => c?.Keyword == "SELECT_SOUND" && c.Value is { Length: > 0 } v && device.ResolveScriptPath(v) is { } p && renamed.Contains(p));
            if (count > 0) scriptsAffected++;
            references += count;
        }

        return new NameTidyPlan(renames, skipped, sounds.Count, scriptsAffected, references, importFolderLeftAlone);
    }

    /// <summary>
    /// Renames the files, then points the scripts' "choose sound" steps and the playlist's entries at the new names.
    /// Stops early when the unit's sounds folder disappears.
    /// </summary>
    public static NameTidyResult Execute(ConnectedDevice device, NameTidyPlan plan, IPlaylistService playlistService, IProgress<NameTidyProgress>? progress)
    {
        var failures = new List<string>();
        var done = new Dictionary<string, NameRename>(StringComparer.OrdinalIgnoreCase);
        var step = 0;
        var unitGone = false;
        // A failed move is recorded and the loop goes on, unless the sounds folder has vanished,
        // which ends it and skips the script and playlist updates.
        foreach (var rename in plan.Renames)
        {
            try
            {
                File.Move(rename.OldPath, rename.NewPath);
                // Only successful moves enter done, so scripts and playlist are pointed only at
                // files that really moved.
                done[rename.OldPath] = rename;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add($"{rename.OldRelativePath} ({ex.Message})");
                if (!Directory.Exists(device.SoundsPath))
                {
                    unitGone = true;
                    break;
                }
            }
            progress?.Report(new NameTidyProgress(++step, plan.TotalSteps, rename.NewName));
        }

        int scriptsUpdated = 0, scriptFailures = 0;
        if (!unitGone && done.Count > 0)
        {
            foreach (var script in device.EnumerateSolraNexFiles().ToList())
            {
                try
                {
                    var changed = false;
                    // Unchanged lines are returned verbatim; a matched line without an identifier
                    // is written with S1.
                    var lines = File.ReadAllLines(script).Select(line =>
                    {
                        var command = PhScriptFormat.ParseLine(line);
                        if (command?.Keyword != "SELECT_SOUND" || command.Value is not { Length: > 0 } value
                            || device.ResolveScriptPath(value) is not { } path || !done.TryGetValue(path, out var rename)) return line;
                        changed = true;
                        return ScriptCommand.SelectSound(command.Identifier ?? "S1", device.ToScriptPath(rename.NewPath)!).RawLine;
                    }).ToList();
                    // Scripts with no changed line are left untouched; rewritten ones get CR LF
                    // line endings.
                    if (!changed) continue;
                    DeviceFlush.WriteAllText(script, string.Concat(lines.Select(l => l + "\r\n")));
                    scriptsUpdated++;
                    progress?.Report(new NameTidyProgress(++step, plan.TotalSteps, Path.GetFileName(script)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A script that can't be rewritten is logged and counted, and the remaining
                    // scripts are still processed.
                    ErrorLog.Write($"Clean-up File Names: updating {Path.GetFileName(script)}", ex);
                    scriptFailures++;
                }
            }
        }

        int playlistEntries = 0;
        string? playlistError = null;
        if (!unitGone && done.Count > 0 && File.Exists(device.PlaylistPath))
        {
            try
            {
                // Rename builds a new tree; it is saved, and a local copy stashed, only when at
                // least one entry changed.
                var roots = Rename(playlistService.Load(device).RootNodes, device.SoundsPath, done, ref playlistEntries);
                if (playlistEntries > 0)
                {
                    playlistService.Save(device, roots);
                    playlistService.StashLocalCopy(device);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                playlistError = ex.Message;
            }
        }

        // Reports the full total so progress ends complete even when some steps never ran.
        progress?.Report(new NameTidyProgress(plan.TotalSteps, plan.TotalSteps, device.Profile.PlaylistFileName));
        return new NameTidyResult(done.Count, failures, scriptsUpdated, scriptFailures, playlistEntries, playlistError, unitGone);
    }

    /// <summary>The playlist tree with each renamed sound under its new name.</summary>
    private static List<PlaylistNode> Rename(IEnumerable<PlaylistNode> nodes, string folder, Dictionary<string, NameRename> done, ref int count)
    {
        var result = new List<PlaylistNode>();
        foreach (var node in nodes)
        {
            // Paths are built by joining node names down from the sounds folder, so entries match
            // done's keys only where the tree mirrors the folders.
            var path = Path.Combine(folder, node.Name);
            if (node.IsDirectory)
            {
                result.Add(new PlaylistNode { Name = node.Name, IsDirectory = true, IsUnresolved = node.IsUnresolved, Children = Rename(node.Children, path, done, ref count) });
            }
            else if (done.TryGetValue(path, out var rename))
            {
                result.Add(new PlaylistNode { Name = rename.NewName, IsDirectory = false });
                count++;
            }
            else
            {
                result.Add(node);
            }
        }
        return result;
    }
}
