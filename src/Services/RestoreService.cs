/*
 * Compares a backup folder (a loadout) with a connected unit and restores it. Each public entry
 * point first resolves the backup's layout, which decides whether sounds sit in a named sounds
 * folder or, in the flat form, in folders directly under the backup root. The scan methods turn
 * both sides into dictionaries of relative path to size, write time and name, keyed
 * case-insensitively, and Compare sorts these into new, changed, unchanged and removed files.
 * InspectAsync, PlanAsync and FindMatchingAsync only read. RunAsync runs the same comparison,
 * checks free space, deletes what the loadout lacks, then copies sounds, scripts and the playlist.
 */
using System.Linq;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>
/// Holds no instance state; every method works from its arguments and the file system, so calls can
/// run concurrently on separate Task.Run threads.
/// </summary>
public sealed class RestoreService : IRestoreService
{
    /// <summary>How close two same-named files' timestamps must be to count as the same file.</summary>
    private static readonly TimeSpan TimestampTolerance = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Works out what restoring <paramref name="backupRootPath"/> to <paramref name="device"/> would involve, without changing
    /// anything.
    /// </summary>
    public Task<RestorePreview> InspectAsync(ConnectedDevice device, string backupRootPath) => Task.Run(() =>
    {
        // Resolving the layout only probes for folders and files, so it doesn't throw for a
        // missing backup; a missing sounds root just yields no sounds.
        var layout = ResolveLayout(device.Profile, backupRootPath);

        // EnumerateSoundFiles is a lazy iterator, so its I/O errors surface only while ToList
        // runs, which is why the materialising call sits inside the try.
        List<string> loadoutSounds;
        try
        {
            loadoutSounds = EnumerateSoundFiles(layout, device.Profile).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A backup whose sounds can't be read is reported as having nothing to restore rather
            // than failing the whole preview.
            return new RestorePreview(false, 0, 0, 0, false);
        }

        // Counts only top-level folders. On a flat backup the scripts folder sits beside the sound
        // folders and is left out; on a nested backup every folder under the sounds root counts.
        int folders = Directory.Exists(layout.SoundsSourcePath)
            ? Directory.EnumerateDirectories(layout.SoundsSourcePath).Count(path => !layout.IsFlatLayout || !IsSolraNexFolder(path, device.Profile))
            : 0;
        string? loadoutScripts = layout.SolraNexSourcePath;
        int scripts = loadoutScripts is null ? 0 : Directory.EnumerateFiles(loadoutScripts, "*.ph").Count();
        bool hasPlaylist = layout.PlaylistSourcePath is not null;

        // The preview can be restored when there is at least one sound, one script or a playlist;
        // a backup holding only a playlist still qualifies.
        return new RestorePreview((loadoutSounds.Count > 0 || scripts > 0) | hasPlaylist, loadoutSounds.Count, folders, scripts, hasPlaylist);
    });

    /// <summary>
    /// Works out what restoring <paramref name="backupRootPath"/> to <paramref name="device"/> would change: a file-by-file
    /// comparison against what's on the unit now, plus the scripts' commands the unit doesn't support. Nothing is copied,
    /// deleted, or written.
    /// </summary>
    public Task<RestorePlan> PlanAsync(ConnectedDevice device, string backupRootPath) => Task.Run(() =>
    {
        // Both device dictionaries are built here and passed in, so Plan itself never scans the
        // unit.
        var layout = ResolveLayout(device.Profile, backupRootPath);
        RestorePlan plan = Plan(device, layout, ScanDevice(device), ScanScripts(device.SolraNexPath));
        var (scriptsWithUnsupportedCommands, unsupportedCommands) = ScanSolraNexCommands(layout.SolraNexSourcePath, device.Profile.Features);
        // Plan leaves the two compatibility fields null; the with-expression fills them from the
        // command scan, which reads the backup's scripts, not the device's.
        return plan with
        {
            ScriptsWithUnsupportedCommands = scriptsWithUnsupportedCommands,
            UnsupportedCommands = unsupportedCommands,
        };
    });

    /// <summary>
    /// The SolraNex commands a loadout's scripts use that <paramref name="features"/> doesn't support. One unreadable
    /// script must not hide the rest, so the per-file failure is logged and skipped.
    /// </summary>
    private static (List<string> ScriptsWithUnsupportedCommands, List<string> UnsupportedCommands) ScanSolraNexCommands(
        string? solraNexSourcePath,
        DeviceFeatures features)
    {
        // The sorted, ordinal set deduplicates keywords across all scripts and returns them in a
        // stable order, so the same backup always yields the same list.
        List<string> scriptsWithUnsupportedCommands = [];
        SortedSet<string> unsupported = new(StringComparer.Ordinal);
        if (solraNexSourcePath is null)
        {
            // A backup with no scripts folder reports no unsupported commands.
            return (scriptsWithUnsupportedCommands, unsupported.ToList());
        }

        // Scripts are visited in case-insensitive path order, so the script names come back in
        // that order.
        foreach (string scriptFile in Directory.EnumerateFiles(solraNexSourcePath, "*.ph").OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // ParseLine can yield null for a line that isn't a command; those are dropped
                // before the support check. Distinct keeps each keyword once per script.
                List<string> scriptUnsupported = File.ReadLines(scriptFile)
                    .Select(PhScriptFormat.ParseLine)
                    .Where(command => command is not null && !SolraNexCommandSupport.IsSupported(features, command.Keyword))
                    .Select(command => command!.Keyword)
                    .Distinct()
                    .ToList();
                if (scriptUnsupported.Count > 0)
                {
                    // Only the bare script name is recorded, e.g. "intro" for ".../intro.ph".
                    scriptsWithUnsupportedCommands.Add(Path.GetFileNameWithoutExtension(scriptFile));
                    unsupported.UnionWith(scriptUnsupported);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Logging instead of rethrowing lets the other scripts still be checked; the
                // unreadable script is simply absent from both lists.
                ErrorLog.Write("Loadouts: couldn't read a script while checking compatibility", ex);
            }
        }

        return (scriptsWithUnsupportedCommands, unsupported.ToList());
    }

    /// <summary>
    /// A loadout's sounds, addressed by their paths relative to the sounds root. Files inside a folder are sounds; files lying
    /// directly in the root are returned separately, by full path.
    /// </summary>
    private static (Dictionary<string, FileStamp> Sounds, List<string> LooseFiles) ScanLayout(RestoreLayout layout, DeviceProfile profile)
    {
        // Keys compare case-insensitively to match a unit's file system, while each FileStamp
        // keeps the exact-case relative path in Name.
        Dictionary<string, FileStamp> files = new(StringComparer.OrdinalIgnoreCase);
        List<string> looseFiles = [];
        foreach (string source in EnumerateSoundFiles(layout, profile))
        {
            // The relative path becomes both the key and the name. For example,
            // "Backup/Sounds/Drums/Kick.wav" becomes "Drums/Kick.wav".
            string path = Path.GetRelativePath(layout.SoundsSourcePath, source);
            if (IsNested(path))
            {
                FileInfo info = new(source);
                files[path] = new FileStamp(info.Length, info.LastWriteTimeUtc, path);
            }
            else
            {
                // Only a nested layout can produce loose files, since on a flat layout
                // EnumerateSoundFiles yields files from inside folders only. Loose files aren't
                // compared; RunAsync clears the device's loose files and copies these over.
                looseFiles.Add(source);
            }
        }

        return (files, looseFiles);
    }

    /// <summary>
    /// Builds the device side of the sound comparison: every file below the sounds folder, keyed by
    /// its relative path.
    /// </summary>
    private static Dictionary<string, FileStamp> ScanDevice(ConnectedDevice device)
    {
        Dictionary<string, FileStamp> files = new(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(device.SoundsPath))
        {
            // A unit without a sounds folder has nothing to compare against, so every loadout
            // sound will count as new.
            return files;
        }

        DirectoryInfo sounds = new(device.SoundsPath);
        foreach (FileInfo file in sounds.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            string path = Path.GetRelativePath(device.SoundsPath, file.FullName);
            if (!IsNested(path))
            {
                // Files directly in the sounds root are skipped, mirroring ScanLayout; RunAsync
                // handles them through ClearLooseFiles instead.
                continue;
            }

            files[path] = new FileStamp(file.Length, file.LastWriteTimeUtc, path);
        }

        return files;
    }

    /// <summary>
    /// Lists the .ph scripts directly in one folder, keyed by file name alone; subfolders aren't
    /// searched. Used for both the backup's and the unit's scripts.
    /// </summary>
    private static Dictionary<string, FileStamp> ScanScripts(string? folder)
    {
        Dictionary<string, FileStamp> files = new(StringComparer.OrdinalIgnoreCase);
        if (folder is null || !Directory.Exists(folder))
        {
            // A null or missing folder gives an empty map, so all scripts on the other side count
            // as new or removed.
            return files;
        }

        foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles("*.ph"))
        {
            files[file.Name] = new FileStamp(file.Length, file.LastWriteTimeUtc, file.Name);
        }

        return files;
    }

    /// <summary>A path inside a folder of the sounds root, rather than directly in it.</summary>
    private static bool IsNested(string path) =>
        path.Contains(Path.DirectorySeparatorChar) || path.Contains(Path.AltDirectorySeparatorChar);

    /// <summary>The top-level folder of each path.</summary>
    private static HashSet<string> TopLevelFolders(IEnumerable<string> paths) =>
        new(paths.Select(path => path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0]), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The backups among <paramref name="backupRootPaths"/> whose restore would change nothing on the unit, by the same
    /// file-by-file comparison <see cref="PlanAsync"/> works from.
    /// </summary>
    public Task<IReadOnlySet<string>> FindMatchingAsync(ConnectedDevice device, IReadOnlyList<string> backupRootPaths, CancellationToken cancellationToken = default) => Task.Run<IReadOnlySet<string>>(() =>
    {
        // Backup paths are collected case-insensitively, so the same backup named twice with
        // different case is returned once.
        HashSet<string> matching = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The unit is scanned once and reused for every backup, so only the backup side is
            // read per iteration.
            var library = ScanDevice(device);
            var scripts = ScanScripts(device.SolraNexPath);
            foreach (string backupRootPath in backupRootPaths)
            {
                // Cancellation is checked before each backup and the resulting
                // OperationCanceledException isn't caught, so it ends the whole search.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var layout = ResolveLayout(device.Profile, backupRootPath);
                    var plan = Plan(device, layout, library, scripts);
                    if (plan.IsIdentical)
                    {
                        matching.Add(backupRootPath);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A backup that can't be read is neither a match nor worth interrupting navigation over.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the two device scans above can reach this handler, since each backup's own I/O
            // errors are caught inside the loop; the method then returns an empty set.
            ErrorLog.Write("Loadouts: couldn't read the unit to check which loadout it matches", ex);
        }

        return matching;
    }, cancellationToken);

    /// <summary>
    /// Compares a loadout's sounds, scripts and playlist against the device's current <paramref name="deviceSounds"/>,
    /// <paramref name="deviceScripts"/> and playlist.
    /// </summary>
    private static RestorePlan Plan(
        ConnectedDevice device,
        RestoreLayout layout,
        Dictionary<string, FileStamp> deviceSounds,
        Dictionary<string, FileStamp> deviceScripts)
    {
        // Loose files from ScanLayout are discarded here, so they don't affect a plan or whether a
        // backup matches.
        Dictionary<string, FileStamp> loadoutSounds = ScanLayout(layout, device.Profile).Sounds;
        var sounds = Compare(loadoutSounds, deviceSounds);
        var scripts = Compare(ScanScripts(layout.SolraNexSourcePath), deviceScripts);
        // Folder differences are worked out from the files' top-level folders, so a folder holding
        // no files counts on neither side.
        HashSet<string> loadoutFolders = TopLevelFolders(loadoutSounds.Keys);
        HashSet<string> deviceFolders = TopLevelFolders(deviceSounds.Keys);
        // The byte total adds scripts' copies to sounds'; the folder lists are the loadout-only
        // folders, then the device-only folders, both sorted case-insensitively. The playlist is
        // compared byte for byte, and the two trailing nulls are filled by PlanAsync.
        return new RestorePlan(
            sounds.New,
            sounds.Changed,
            sounds.Unchanged,
            sounds.Removed,
            sounds.BytesToCopy + scripts.BytesToCopy,
            loadoutFolders.Except(deviceFolders, StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList(),
            deviceFolders.Except(loadoutFolders, StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList(),
            scripts.New,
            scripts.Changed,
            scripts.Unchanged,
            scripts.Removed,
            ComparePlaylist(layout.PlaylistSourcePath, device.PlaylistPath),
            null,
            null);
    }

    /// <summary>
    /// Same length, same exact-case name and write times within three seconds count as the same
    /// file. For example, times two seconds apart with equal size and name are unchanged; four
    /// seconds apart is changed. Because keys match case-insensitively, "kick.wav" against
    /// "Kick.wav" is found as a pair but still differs here, so it is rewritten with the loadout's
    /// spelling.
    /// </summary>
    private static bool Differs(FileStamp source, FileStamp destination) =>
        source.Length != destination.Length
        || !string.Equals(source.Name, destination.Name, StringComparison.Ordinal)
        || (source.LastWriteUtc - destination.LastWriteUtc).Duration() > TimestampTolerance;

    /// <summary>
    /// Splits the files into four groups and totals the bytes. Every source file is new, changed or
    /// unchanged, and every destination file missing from the source is removed.
    /// </summary>
    private static FileComparison Compare(
        Dictionary<string, FileStamp> source,
        Dictionary<string, FileStamp> destination)
    {
        FileComparison comparison = new();

        foreach ((string path, FileStamp state) in source)
        {
            // A file the destination lacks is new; its size adds to the bytes to copy.
            if (!destination.TryGetValue(path, out FileStamp existing))
            {
                comparison.New++;
                comparison.ToCopy.Add(state.Name);
                comparison.BytesToCopy += state.Length;
            }
            else if (!Differs(state, existing))
            {
                comparison.Unchanged++;
            }
            else
            {
                // A changed file is both copied and removed: the device's copy, under its own
                // spelling, goes first, and its bytes count as freed. For example, source {a: 100}
                // against destination {a: 90, b: 50} gives one changed and one removed file, 100
                // bytes to copy and 140 freed.
                comparison.Changed++;
                comparison.ToCopy.Add(state.Name);
                comparison.ToRemove.Add(existing.Name);
                comparison.BytesToCopy += state.Length;
                comparison.BytesFreed += existing.Length;
            }
        }

        // A second pass is needed because files only the destination has can't be found by walking
        // the source.
        foreach ((string path, FileStamp state) in destination)
        {
            if (!source.ContainsKey(path))
            {
                comparison.Removed++;
                comparison.ToRemove.Add(state.Name);
                comparison.BytesFreed += state.Length;
            }
        }

        return comparison;
    }

    /// <summary>
    /// The first folder of <paramref name="devicePath"/> whose name differs, by case alone, from the matching folder of
    /// <paramref name="loadoutPath"/>, or <c>null</c> when every folder matches exactly.
    /// </summary>
    private static string? DifferingFolder(string devicePath, string loadoutPath)
    {
        // Both arguments are relative paths whose keys matched case-insensitively, so their parts
        // line up one for one.
        string[] deviceParts = devicePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string[] loadoutParts = loadoutPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The last part is the file name and is excluded; only the folder parts are compared, so a
        // case difference in the file name alone yields null.
        for (int index = 0; index < deviceParts.Length - 1 && index < loadoutParts.Length - 1; index++)
        {
            if (!string.Equals(deviceParts[index], loadoutParts[index], StringComparison.Ordinal))
            {
                // Returns the device's spelling of the path up to the differing folder, which is
                // what RunAsync deletes. For example, device "Drums/Loops/a.wav" against loadout
                // "drums/Loops/a.wav" gives "Drums".
                return Path.Combine(deviceParts.Take(index + 1).ToArray());
            }
        }

        return null;
    }

    /// <summary>
    /// Decides what a restore does to the playlist: added when only the backup has one, removed
    /// when only the device has one, replaced when the two differ by content.
    /// </summary>
    private static PlaylistChange ComparePlaylist(string? sourcePlaylistPath, string devicePlaylistPath)
    {
        bool deviceHasPlaylist = File.Exists(devicePlaylistPath);
        if (sourcePlaylistPath is null)
        {
            return deviceHasPlaylist ? PlaylistChange.Removed : PlaylistChange.None;
        }

        if (!deviceHasPlaylist)
        {
            return PlaylistChange.Added;
        }

        // Both files are read fully and compared byte for byte; write times play no part here.
        return File.ReadAllBytes(sourcePlaylistPath).AsSpan().SequenceEqual(File.ReadAllBytes(devicePlaylistPath))
            ? PlaylistChange.None
            : PlaylistChange.Replaced;
    }

    /// <summary>
    /// Mutable tallies filled by Compare. ToCopy holds loadout-side names and ToRemove device-side
    /// names, both relative to the folder being compared.
    /// </summary>
    private sealed class FileComparison
    {
        public int New;
        public int Changed;
        public int Unchanged;
        public int Removed;
        public long BytesToCopy;
        public long BytesFreed;
        public readonly List<string> ToCopy = [];
        public readonly List<string> ToRemove = [];
    }

    /// <summary>Copies a backup back onto <paramref name="device"/>: everything on the unit that isn't in the backup is removed first, so it comes out shaped exactly like what was saved.</summary>
    public Task<RestoreResult> RunAsync(
        ConnectedDevice device,
        string backupRootPath,
        IProgress<BackupProgress>? progress) => Task.Run(() =>
    {
        // Everything up to the space check only reads, so each early return before it leaves the
        // unit unchanged.
        var layout = ResolveLayout(device.Profile, backupRootPath);

        Dictionary<string, FileStamp> loadoutState;
        List<string> looseFiles;
        Dictionary<string, FileStamp> scriptState;
        try
        {
            (loadoutState, looseFiles) = ScanLayout(layout, device.Profile);
            scriptState = ScanScripts(layout.SolraNexSourcePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The three-part result is copied count, messages, then the disconnection flag, which
            // is false for a read failure.
            return new RestoreResult(0, [$"Couldn't read the backup: {ex.Message}"], false);
        }

        FileComparison library;
        FileComparison scripts;
        // A folder whose name differs only in case is removed, so the restore writes it back with the loadout's name.
        HashSet<string> renamedFolders = new(StringComparer.Ordinal);
        try
        {
            Dictionary<string, FileStamp> deviceState = ScanDevice(device);
            // This first comparison is needed only to pair loadout and device files; it is
            // replaced below when a folder turns out to be renamed.
            library = Compare(loadoutState, deviceState);

            foreach ((string path, FileStamp state) in loadoutState)
            {
                // Only files present on both sides can reveal a case-only folder difference.
                if (deviceState.TryGetValue(path, out FileStamp existing))
                {
                    string? folder = DifferingFolder(existing.Name, state.Name);
                    if (folder is not null)
                    {
                        renamedFolders.Add(folder);
                    }
                }
            }

            // The files in those folders are counted as new copies rather than unchanged, and their
            // space as freed. The folders themselves are deleted only once the space check passes.
            if (renamedFolders.Count > 0)
            {
                // Device files under a renamed folder are dropped from the device map, so the
                // second comparison counts their loadout counterparts as new. Their size is then
                // added to the freed bytes by hand, since they no longer appear in ToRemove.
                long renamedBytes = 0;
                foreach (string path in deviceState.Keys.ToList())
                {
                    // Matching on the folder plus a separator keeps "Drums" from also catching
                    // "Drums2/...".
                    if (renamedFolders.Any(folder => path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
                    {
                        renamedBytes += deviceState[path].Length;
                        deviceState.Remove(path);
                    }
                }

                library = Compare(loadoutState, deviceState);
                library.BytesFreed += renamedBytes;
            }

            scripts = Compare(scriptState, ScanScripts(device.SolraNexPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new RestoreResult(0, [$"Couldn't read the device: {ex.Message}"], false);
        }

        // Loose files and the playlist aren't part of either comparison, so their sizes are added
        // separately; a size that can't be read is left out.
        long needed = library.BytesToCopy + scripts.BytesToCopy;
        foreach (string path in looseFiles.Concat(new[] { layout.PlaylistSourcePath }.OfType<string>()))
        {
            try
            {
                needed += new FileInfo(path).Length;
            }
            catch (IOException)
            {
            }
        }

        long available;
        try
        {
            // Space that deletions will free counts as available. For example, 200 MB free plus
            // 400 MB freed covers a 500 MB restore.
            available = device.Drive.AvailableFreeSpace + library.BytesFreed + scripts.BytesFreed;
        }
        catch (IOException)
        {
            // If the drive's free space can't be read, the check is passed rather than blocking
            // the restore.
            available = long.MaxValue;
        }

        if (needed > available)
        {
            return new RestoreResult(
                0,
                [$"Not enough free space on the device: this restore needs {ByteSizeFormatter.Format(needed)}, but only {ByteSizeFormatter.Format(available)} is available."],
                false);
        }

        // Deletions run before any copy, so freed space is there for the new files. A failure here
        // returns with nothing copied, though part of the unit may already be cleared.
        progress?.Report(new BackupProgress(0, "Removing what's no longer in the loadout…"));
        try
        {
            // Renamed folders go first so the loadout's spelling can be created in their place.
            foreach (string folder in renamedFolders)
            {
                string fullPath = Path.Combine(device.SoundsPath, folder);
                if (Directory.Exists(fullPath))
                {
                    DeviceDelete.Directory(fullPath);
                }
            }

            foreach (string name in library.ToRemove)
            {
                DeviceDelete.File(Path.Combine(device.SoundsPath, name));
            }

            // Loose files are cleared before empty folders are removed, and both before scripts;
            // none of the sound copies has started yet.
            ClearLooseFiles(device);
            // The loadout's own relative paths decide which folders survive, so a folder the
            // loadout uses is kept even when it is empty now.
            RemoveEmptyFolders(device, loadoutState.Keys);

            foreach (string name in scripts.ToRemove)
            {
                DeviceDelete.File(Path.Combine(device.SolraNexPath, name));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new RestoreResult(0, [$"Couldn't clear the device: {ex.Message}"], false);
        }

        List<string> failures = [];
        // Unchanged files count as restored, so the copied total reflects everything now matching
        // the backup, not just what was written.
        int copied = library.Unchanged + scripts.Unchanged;
        // Progress counts only files that will actually be written; unchanged ones don't add to
        // the total.
        int total = library.ToCopy.Count + looseFiles.Count + scripts.ToCopy.Count + (layout.PlaylistSourcePath is not null ? 1 : 0);
        int done = 0;
        bool disconnected = false;

        foreach (string name in library.ToCopy)
        {
            // Paths in ToCopy are relative to the backup's sounds root and are reused unchanged
            // for the device.
            Transfer(Path.Combine(layout.SoundsSourcePath, name), name);
        }

        foreach (string source in looseFiles)
        {
            // A loose file keeps its place directly in the sounds root, since its relative path is
            // just its file name.
            Transfer(source, Path.GetRelativePath(layout.SoundsSourcePath, source));
        }

        // Scripts and the playlist are skipped once the unit is gone; the copied count so far is
        // still reported.
        if (disconnected)
        {
            return NotConnectedResult(copied);
        }

        if (scripts.ToCopy.Count > 0)
        {
            // The scripts folder is created only when there is something to put in it.
            Directory.CreateDirectory(device.SolraNexPath);
            foreach (string name in scripts.ToCopy)
            {
                try
                {
                    string destination = Path.Combine(device.SolraNexPath, name);
                    // SolraNexSourcePath can't be null here: scripts.ToCopy is empty unless
                    // ScanScripts found a source folder.
                    File.Copy(Path.Combine(layout.SolraNexSourcePath!, name), destination, overwrite: true);
                    DeviceFlush.File(destination);
                    copied++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    failures.Add($"{name}: {ex.Message}");
                }

                done++;
                // Integer percentage: e.g. 3 of 8 files done reports 37. The total can't be zero
                // here, since at least this script was counted in it.
                progress?.Report(new BackupProgress(done * 100 / total, name));
            }
        }

        string? playlistSource = layout.PlaylistSourcePath;
        if (playlistSource is not null)
        {
            try
            {
                File.Copy(playlistSource, device.PlaylistPath, overwrite: true);
                DeviceFlush.File(device.PlaylistPath);
                copied++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add($"{device.Profile.PlaylistFileName}: {ex.Message}");
            }

            // The playlist is the last step, so progress is reported at 100 whether or not the
            // copy succeeded.
            progress?.Report(new BackupProgress(100, "Restoring playlist…"));
            // Folders named by the playlist are created after the copy, even if the playlist copy
            // itself failed.
            CreatePlaylistFolders(device, playlistSource);
        }

        return new RestoreResult(copied, failures, false);

        // Treats the unit as gone when the drive isn't ready or its sounds folder has vanished;
        // the flag is shared with Transfer and the code after the sound loops.
        bool CheckDisconnected()
        {
            try
            {
                disconnected = !device.Drive.IsReady || !Directory.Exists(device.SoundsPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                disconnected = true;
            }

            return disconnected;
        }

        // Local helper so each copy shares the counters, failure list and disconnection flag of
        // the enclosing restore.
        void Transfer(string source, string relativePath)
        {
            // Once the unit is gone there's no point carrying on asking it.
            if (disconnected)
            {
                return;
            }

            try
            {
                string destination = Path.Combine(device.SoundsPath, relativePath);
                // Creates the file's folder on the unit first, since folders removed earlier or
                // new in the loadout may not exist.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(source, destination, overwrite: true);
                DeviceFlush.File(destination);
                copied++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add($"{Path.GetFileName(source)}: {ex.Message}");
                // Only a failed copy triggers the check, so a healthy unit is never polled between
                // copies.
                CheckDisconnected();
            }

            done++;
            // Guards against a zero total, which can't happen while sounds are being copied but
            // keeps the division safe.
            progress?.Report(new BackupProgress(total == 0 ? 100 : done * 100 / total, Path.GetFileName(source)));
        }
    });

    /// <summary>
    /// The third argument marks the result as a disconnection rather than an ordinary failure; the
    /// count still reports what was restored before the unit vanished.
    /// </summary>
    internal static RestoreResult NotConnectedResult(int copied) =>
        new(copied, ["Your unit was disconnected before the load finished."], true);

    /// <summary>
    /// Writes a playlist's folders on disk so the unit shows them, which is all an empty folder is to it.
    /// </summary>
    private static void CreatePlaylistFolders(ConnectedDevice device, string playlistSourcePath)
    {
        try
        {
            // Parsing and folder creation run under the same handler, so a playlist that can't be
            // read only skips the folders and is logged.
            CreatePlaylistFolders(PlaylistFileFormat.Parse(File.ReadLines(playlistSourcePath)), device.SoundsPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Loadouts: couldn't create the playlist's empty folders", ex);
        }
    }

    /// <summary>
    /// Walks the parsed playlist tree and mirrors its folders under the sounds path, recursing one
    /// level per node.
    /// </summary>
    internal static void CreatePlaylistFolders(IEnumerable<PlaylistNode> tree, string soundsPath)
    {
        foreach (PlaylistNode node in tree)
        {
            // A name that is `.`, `..` or holds a separator could walk out of the card, so it's skipped.
            if (node.Name is "." or ".." || Path.GetFileName(node.Name) != node.Name)
            {
                continue;
            }

            string childPath = Path.Combine(soundsPath, node.Name);
            // A folder isn't created where a file of the same name already exists.
            if (node.IsDirectory && !File.Exists(childPath))
            {
                Directory.CreateDirectory(childPath);
            }

            // Children are visited only when the node's path is an existing folder, whether just
            // created or already there.
            if (Directory.Exists(childPath))
            {
                CreatePlaylistFolders(node.Children, childPath);
            }
        }
    }

    /// <summary>
    /// Removes the files lying directly in the device's sounds folder, apart from the profile's locked firmware files, and
    /// creates the folder when it's missing.
    /// </summary>
    private static void ClearLooseFiles(ConnectedDevice device)
    {
        // A missing sounds folder has no loose files; creating it here gives the later copies a
        // root to write into.
        if (!Directory.Exists(device.SoundsPath))
        {
            Directory.CreateDirectory(device.SoundsPath);
            return;
        }

        foreach (string path in Directory.EnumerateFiles(device.SoundsPath))
        {
            // Locked firmware names are matched case-insensitively by file name, so they survive
            // whatever spelling the unit uses.
            if (!device.Profile.LockedFirmwareFileNames.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
            {
                DeviceDelete.File(path);
            }
        }
    }

    /// <summary>
    /// Deletes every folder under the sounds root that no kept file needs, after the sound
    /// deletions have already run.
    /// </summary>
    private static void RemoveEmptyFolders(ConnectedDevice device, IEnumerable<string> keptPaths)
    {
        HashSet<string> keptFolders = new(StringComparer.OrdinalIgnoreCase);
        foreach (string relativePath in keptPaths)
        {
            // Adds each ancestor of a kept file. For example, "A/B/c.wav" keeps "A/B" and "A"; the
            // loop stops at the empty string above the top folder.
            for (string? folder = Path.GetDirectoryName(relativePath); !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
            {
                keptFolders.Add(folder);
            }
        }

        // Deepest first, and only folders no kept file lives in: a kept file's own folder (and every folder above it) stays.
        foreach (string folder in Directory.EnumerateDirectories(device.SoundsPath, "*", SearchOption.AllDirectories)
                                           .OrderByDescending(path => path.Length).ToList())
        {
            // A folder already gone is skipped, as is any folder a kept file needs.
            if (!Directory.Exists(folder) || keptFolders.Contains(Path.GetRelativePath(device.SoundsPath, folder)))
            {
                continue;
            }

            DeviceDelete.Directory(folder);
        }
    }

    /// <summary>Resolves a loadout's layout up front, rather than letting each consumer rediscover it's the old flat one.</summary>
    private static RestoreLayout ResolveLayout(DeviceProfile profile, string backupRootPath)
    {
        // A backup counts as flat when it has no folder with the profile's sounds name. For
        // example, if "Backup/<sounds name>" is missing, the backup root itself becomes the sounds
        // root.
        string soundsSourcePath = Path.Combine(backupRootPath, profile.SoundsFolderName);
        bool isFlatLayout = !Directory.Exists(soundsSourcePath);
        string soundsSource = isFlatLayout ? backupRootPath : soundsSourcePath;
        string solraNexFolder = Path.Combine(backupRootPath, profile.SolraNexFolderName);
        string playlistFile = Path.Combine(backupRootPath, profile.PlaylistFileName);

        // The scripts folder and playlist are null when absent, which is how every consumer tells
        // that a backup lacks them.
        return new RestoreLayout(
            soundsSource,
            isFlatLayout,
            Directory.Exists(solraNexFolder) ? solraNexFolder : null,
            File.Exists(playlistFile) ? playlistFile : null);
    }

    /// <summary>
    /// A loadout's sound files. On a flat backup the sounds root is the backup root itself, so only files inside its folders
    /// count, and the SolraNex scripts folder beside them is skipped.
    /// </summary>
    private static IEnumerable<string> EnumerateSoundFiles(RestoreLayout layout, DeviceProfile profile)
    {
        // Lazy iterator: nothing is read until enumeration, and I/O errors surface in the caller's
        // loop.
        if (!Directory.Exists(layout.SoundsSourcePath))
        {
            yield break;
        }

        if (!layout.IsFlatLayout)
        {
            foreach (string file in Directory.EnumerateFiles(layout.SoundsSourcePath, "*", SearchOption.AllDirectories))
            {
                yield return file;
            }

            yield break;
        }

        // On a flat backup the root's own files aren't yielded, only those inside its folders, so
        // ScanLayout finds no loose files there.
        foreach (string folder in Directory.EnumerateDirectories(layout.SoundsSourcePath))
        {
            if (IsSolraNexFolder(folder, profile))
            {
                continue;
            }

            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                yield return file;
            }
        }
    }

    /// <summary>
    /// Compares only the last path part, case-insensitively, against the profile's scripts folder
    /// name.
    /// </summary>
    private static bool IsSolraNexFolder(string path, DeviceProfile profile) =>
        string.Equals(Path.GetFileName(path), profile.SolraNexFolderName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Name holds the exact-case relative path from its own side, while the dictionaries holding it
    /// are keyed case-insensitively.
    /// </summary>
    private readonly record struct FileStamp(long Length, DateTime LastWriteUtc, string Name);
    /// <summary>
    /// Where a backup's sounds, scripts and playlist are, and whether its sounds sit directly in
    /// the backup root.
    /// </summary>
    private readonly record struct RestoreLayout(
        string SoundsSourcePath,
        bool IsFlatLayout,
        string? SolraNexSourcePath,
        string? PlaylistSourcePath);
}
