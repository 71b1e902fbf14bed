using System.Collections.ObjectModel;
using System.IO.Compression;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

public partial class MenuBuilderViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Deletes the given playlist sounds from the device, then strips every sound that was
    /// deleted from the playlist tree. Sounds the device refused stay in place, and the first
    /// refusal is reported.
    /// </summary>
    public async Task DeleteFromDeviceAsync(ConnectedDevice device, IReadOnlyList<PlaylistNodeViewModel> nodes)
    {
        StopPlayback();

        // Nodes that fail IsDeletableSound are left out, so the count in the message and in the
        // report covers only the sounds actually sent for deletion.
        var targets = nodes.Where(IsDeletableSound)
            .Select(n => (Node: n, File: device.GetDevicePath(n.FullPath)))
            .ToList();
        IsBusy = true;
        InsertStatusText = targets.Count == 1
            ? $"Deleting \"{targets[0].Node.Name}\" from your device…"
            : $"Deleting {targets.Count:N0} sounds from your device…";
        // Let this message render before the delete loop.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
        var removed = new List<PlaylistNodeViewModel>();
        string? failedName = null;
        string? failedReason = null;
        try
        {
            (removed, failedName, failedReason) = await Task.Run(
                () => DeviceTransferService.DeleteFiles(device, targets));
        }
        finally
        {
            // The busy flag and status text are cleared even when DeleteFiles throws, so the view
            // never stays stuck in the busy state.
            IsBusy = false;
            InsertStatusText = null;
        }

        // Only sounds the device confirmed as deleted leave the tree, so the tree keeps matching
        // the device when a delete fails partway.
        foreach (var node in removed)
            SiblingsOf(node, PlaylistTree).Remove(node);

        SelectPlaylistNode(null);

        WritePlaylistBackIfConnected();
        RefreshDeviceTree();
        OnPropertyChanged(nameof(HasNoPlaylist));

        // The sound cache is refreshed and the limit rechecked only when something was actually
        // removed. A run where every delete failed leaves both untouched.
        if (removed.Count > 0)
        {
            device.InvalidateSoundListCache();
            CheckSoundLimit(device);
        }
        if (failedName is not null)
        {
            PlaylistError = $"Deleted {removed.Count:N0} of {targets.Count:N0} sounds. " +
                            $"Couldn't delete \"{failedName}\": {failedReason} The rest were left where they were.";
            HasPlaylistError = true;
        }
    }

    /// <summary>
    /// Imports dropped files, folders and zip archives into the playlist at <paramref name="target"/>,
    /// flagging the import as running for its whole duration.
    /// </summary>
    public async Task ImportDroppedPathsAsync(
        ConnectedDevice device, PlaylistNodeViewModel target, IReadOnlyList<string> paths)
    {
        // Both the flag and the notification are reset in the finally block, so a failed import
        // can't leave the view stuck in import mode.
        _isImportingDrop = true;
        NotifyImportStateChanged();
        try
        {
            await ImportDroppedItemsAsync(device, target, paths);
        }
        finally
        {
            _isImportingDrop = false;
            NotifyImportStateChanged();
        }
    }

    /// <summary>
    /// Turns the dropped paths into import entries — a zip archive is extracted to a temporary
    /// folder first and its top-level contents are imported — then adds them at the insertion
    /// point for <paramref name="target"/> and removes the temporary folders.
    /// </summary>
    private async Task ImportDroppedItemsAsync(
        ConnectedDevice device, PlaylistNodeViewModel target, IReadOnlyList<string> paths)
    {
        // Each dropped path adds at most one entry, except a zip, which adds one entry per
        // top-level item it contains. Paths that are neither an existing file nor an existing
        // folder are dropped silently.
        var entries = new List<DropItem>();
        var tempDirs = new List<string>();
        foreach (var path in paths)
        {
            if (File.Exists(path) && string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                // A fresh GUID per archive keeps two zips dropped together, or a repeated drop,
                // from extracting into the same folder.
                var tempDir = Path.Combine(Path.GetTempPath(), "BeltelixMenuBuilderDrop_" + Guid.NewGuid().ToString("N"));
                try
                {
                    Directory.CreateDirectory(tempDir);
                    await Task.Run(() => ZipFile.ExtractToDirectory(path, tempDir));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    PlaylistError = $"Couldn't extract \"{Path.GetFileName(path)}\": {ex.Message}";
                    HasPlaylistError = true;
                    // Only IOException is swallowed here, so the extraction error already shown
                    // stays the one reported.
                    try
                    {
                        Directory.Delete(tempDir, true);
                    }
                    catch (IOException)
                    {
                    }
                    // A zip that fails to extract is skipped while the rest of the drop still
                    // imports.
                    continue;
                }
                tempDirs.Add(tempDir);
                foreach (var entry in Directory.EnumerateFileSystemEntries(tempDir))
                {
                    // Items in the archive root become entries of their own, so the archive itself
                    // never appears as a folder node.
                    if (Directory.Exists(entry))
                        entries.Add(new DropItem(entry, true, false));
                    else if (File.Exists(entry))
                        entries.Add(new DropItem(entry, false, false));
                }
            }
            else if (Directory.Exists(path))
                entries.Add(new DropItem(path, true, false));
            else if (File.Exists(path))
                entries.Add(new DropItem(path, false, false));
        }

        try
        {
            if (entries.Count > 0)
            {
                var (parent, index) = ResolveInsertionPoint(target);
                await AddEntriesToPlaylistAsync(device, parent, entries, index);
            }
        }
        finally
        {
            // Temporary folders are removed only after the entries have been added, because the
            // import reads files from them, and also when the add fails.
            foreach (var dir in tempDirs)
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Imports one dropped folder as a playlist folder: its files, then each direct subfolder's
    /// files. Folders that fail validation are added to <paramref name="skipped"/>. Returns whether
    /// anything changed and, when the folder already existed in <paramref name="siblings"/>, that node.
    /// </summary>
    private async Task<(bool Changed, PlaylistNodeViewModel? Existing)> ImportFolderAsync(
        string sourceFolder, int depth, List<string> skipped, string deviceParentFolder,
        ObservableCollection<PlaylistNodeViewModel> siblings, PlaylistNodeViewModel parent, DropImportContext context)
    {
        var name = Path.GetFileName(sourceFolder).Trim();
        // A folder that fails either check is recorded in skipped and adds nothing, so none of its
        // files are imported.
        if (!DroppedFolderPlanner.TryValidateDepth(sourceFolder, depth, out _, out var depthError))
        {
            skipped.Add(depthError);
            return (false, null);
        }
        if (!DroppedFolderPlanner.TryResolveOrCreateDeviceFolder(deviceParentFolder, name, out var deviceFolder, out var folderError))
        {
            skipped.Add(folderError);
            return (false, null);
        }

        // Dropping a folder whose name already exists merges the files into the existing node
        // instead of adding a duplicate.
        var existing = FindChildFolder(siblings, name);
        var folderNode = existing ?? new PlaylistNodeViewModel(new PlaylistNode { Name = name, IsDirectory = true }, true, parent);
        var changed = false;
        // Files are added in case-insensitive name order, so "b.wav" follows "A.wav" whatever
        // order the file system returns them in.
        foreach (var file in Directory.EnumerateFiles(sourceFolder).OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
            changed |= await ImportFileAsync(deviceFolder, file, false, skipped, folderNode.Children, folderNode, context);

        // Only one level of subfolders is walked. Folders nested deeper than that are not visited
        // here.
        foreach (var subFolder in Directory.EnumerateDirectories(sourceFolder).OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase))
        {
            var subName = Path.GetFileName(subFolder).Trim();
            if (!DroppedFolderPlanner.TryResolveOrCreateDeviceFolder(deviceFolder, subName, out var subDeviceFolder, out var subError))
            {
                skipped.Add(subError);
                continue;
            }

            var existingSub = FindChildFolder(folderNode.Children, subName);
            var subNode = existingSub ?? new PlaylistNodeViewModel(new PlaylistNode { Name = subName, IsDirectory = true }, true, folderNode);
            foreach (var file in Directory.EnumerateFiles(subFolder).OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
                changed |= await ImportFileAsync(subDeviceFolder, file, false, skipped, subNode.Children, subNode, context);

            // A new subfolder node is attached even when none of its files imported, and that
            // counts as a change.
            if (existingSub is null)
            {
                folderNode.Children.Add(subNode);
                changed = true;
            }
            else
            {
                existingSub.IsExpanded = true;
            }
        }

        // A merged folder reports changed only when something inside it was added. A new folder
        // always reports a change and returns no existing node.
        if (existing is not null)
            return (changed, existing);

        siblings.Add(folderNode);
        return (true, null);
    }

    /// <summary>
    /// Adds the current selection — the checked device tree nodes, or the selected sound files
    /// when the device tree panel is hidden — at the insertion point for the selected playlist node.
    /// </summary>
    [RelayCommand]
    public async Task AddToPlaylistAsync()
    {
        var device = _connectedDevice;
        if (device is null)
            return;

        // The insertion point comes from the playlist selection at call time. A null selection is
        // passed to ResolveInsertionPoint unchanged.
        var (parent, index) = ResolveInsertionPoint(_selectedNode);
        if (IsShowingDeviceTreePanel)
        {
            var selected = new List<DeviceTreeNodeViewModel>();
            CollectCheckedNodes(DeviceTree, selected);
            if (selected.Count == 0)
                return;
            // Entries from the device tree are marked with true as their third argument, unlike
            // dropped paths and selected sound files.
            var entries = selected.Select(n => new DropItem(n.FullPath, n.IsDirectory, true)).ToList();
            await AddEntriesToPlaylistAsync(device, parent, entries, index);
        }
        else
        {
            if (_selectedSoundFiles.Count == 0)
                return;
            var entries = _selectedSoundFiles.Select(s => new DropItem(s.FullPath, false, false)).ToList();
            await AddEntriesToPlaylistAsync(device, parent, entries, index);
        }
    }
    /// <summary>Sound files or device files dragged inside the app onto the playlist.</summary>
    public void HandleInAppFileDrop(PlaylistNodeViewModel? target, IReadOnlyList<string> paths, bool fromDevice)
    {
        var device = _connectedDevice;
        if (device is null)
            return;
        var (parent, index) = ResolveInsertionPoint(target);
        var entries = paths.Select(p => new DropItem(p, Directory.Exists(p), fromDevice)).ToList();
        _ = AddEntriesToPlaylistAsync(device, parent, entries, index);
    }

    /// <summary>Files, folders or zip archives dropped from outside the app.</summary>
    public void HandleExternalDrop(PlaylistNodeViewModel? target, IReadOnlyList<string> paths)
    {
        var device = _connectedDevice;
        if (device is null)
            return;
        _ = ImportDroppedPathsAsync(device, target!, paths);
    }

    public bool CanDropOnto(PlaylistNodeViewModel? target) =>
        _connectedDevice is not null && !IsWorkBlocked && target?.IsProtected != true;

    /// <summary>
    /// Where new entries go: into a folder (at its end), after a sound, or at the end of the
    /// top level when there is no target.
    /// </summary>
    private (PlaylistNodeViewModel? Parent, int Index) ResolveInsertionPoint(PlaylistNodeViewModel? target)
    {
        if (target is null)
            return (null, PlaylistTree.Count);
        if (target.IsDirectory)
            return (target, target.Children.Count);
        return (target.Parent, SiblingsOf(target, PlaylistTree).IndexOf(target) + 1);
    }

    /// <summary>
    /// Copies (converting where needed) the entries onto the unit under <paramref name="parent"/>'s
    /// folder and adds them to the playlist at <paramref name="index"/>.
    /// </summary>
    private async Task AddEntriesToPlaylistAsync(ConnectedDevice device, PlaylistNodeViewModel? parent, List<DropItem> entries, int index)
    {
        if (ExplainProtectedBlock(null, parent))
            return;

        StopPlayback();
        var siblings = parent?.Children ?? PlaylistTree;
        var before = siblings.Count;
        var depth = 0;
        for (var ancestor = parent; ancestor is not null; ancestor = ancestor.Parent)
            depth++;
        var deviceFolder = DeviceFolder(device, parent);
        var skipped = new List<string>();
        _dropProgress = new ProgressCounter
        {
            Total = entries.Sum(e => e.IsDirectory ? Directory.EnumerateFiles(e.Path, "*", SearchOption.AllDirectories).Count() : 1)
        };
        var context = new DropImportContext
        {
            FilesOnUnit = device.EnumerateSoundFiles().Count(),
            MaxFiles = device.Profile.CapacityLimits.MaxFiles
        };

        IsBusy = true;
        InsertProgressPercent = 0;
        PlaylistError = null;
        HasPlaylistError = false;
        InsertSuccessMessage = null;
        HasInsertSuccessMessage = false;
        _compatibleDropCount = 0;
        _recentConversions.Clear();
        var changed = false;
        try
        {
            foreach (var entry in entries)
            {
                if (entry.IsDirectory)
                {
                    var (folderChanged, existing) = await ImportFolderAsync(entry.Path, depth, skipped, deviceFolder, siblings, parent!, context);
                    changed |= folderChanged;
                    if (existing is not null)
                        existing.IsExpanded = true;
                }
                else
                {
                    changed |= await ImportFileAsync(deviceFolder, entry.Path, entry.AlreadyOnDevice, skipped, siblings, parent, context);
                }
            }
        }
        finally
        {
            IsBusy = false;
            InsertStatusText = null;
            foreach (var conversion in _recentConversions)
                conversion.DeleteTemp();
        }

        // New entries were appended; they move up to the insertion point.
        for (var i = before; i < siblings.Count && index < before; i++)
            siblings.Move(i, index + i - before);
        if (parent is not null)
            parent.IsExpanded = true;

        if (changed)
        {
            device.InvalidateSoundListCache();
            MarkDirty();
            OnPropertyChanged(nameof(HasNoPlaylist));
            RefreshDeviceTree();
            var converted = _recentConversions.Count;
            InsertSuccessMessage = converted == 0
                ? "Added to the playlist."
                : $"Added to the playlist; {converted} sound{(converted == 1 ? " was" : "s were")} converted for your unit.";
            HasInsertSuccessMessage = true;
            _ = ClearInsertSuccessLaterAsync(++_insertSuccessGeneration, 3);
        }

        if (skipped.Count > 0)
        {
            PlaylistError = $"Skipped {skipped.Count}: {string.Join("; ", skipped.Take(3))}{(skipped.Count > 3 ? "; …" : "")}";
            HasPlaylistError = true;
        }
    }

    /// <summary>
    /// Puts one sound file into <paramref name="deviceFolder"/> on the unit (converted if it
    /// needs it) and adds its playlist entry. Returns whether an entry was added.
    /// </summary>
    private async Task<bool> ImportFileAsync(string deviceFolder, string sourceFile, bool alreadyOnDevice, List<string> skipped,
        ObservableCollection<PlaylistNodeViewModel> siblings, PlaylistNodeViewModel? parent, DropImportContext context)
    {
        var name = Path.GetFileName(sourceFile);
        var progress = _dropProgress ??= new ProgressCounter();
        progress.Processed++;
        InsertStatusText = $"Adding \"{name}\"…";
        InsertProgressPercent = progress.Total > 0 ? Math.Min(100, progress.Processed * 100 / progress.Total) : 0;
        if (!SoundExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase))
        {
            skipped.Add($"\"{name}\" isn't a sound file your unit plays");
            return false;
        }
        if (siblings.Any(n => !n.IsDirectory && string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            skipped.Add($"\"{name}\" is already there");
            return false;
        }

        var target = Path.Combine(deviceFolder, name);
        // A file that already sits in the target folder only needs its playlist entry.
        if (!string.Equals(Path.GetFullPath(target), Path.GetFullPath(sourceFile), StringComparison.OrdinalIgnoreCase))
        {
            var existed = File.Exists(target);
            if (!existed && context.FilesOnUnit >= context.MaxFiles)
            {
                skipped.Add($"\"{name}\": your unit already holds {context.MaxFiles:N0} sounds, its limit");
                return false;
            }

            try
            {
                // A converted copy is moved by ConvertOnDropAsync into the drop folder; anything else is copied.
                DroppedFolderPlanner.DeviceSoundsPath = deviceFolder;
                var result = alreadyOnDevice ? WavNormalizationResult.NotNeeded : await ConvertOnDropAsync(name, sourceFile);
                if (result.Outcome == WavNormalizationOutcome.Failed)
                {
                    skipped.Add($"\"{name}\" couldn't be converted for your unit: {result.ErrorMessage}");
                    return false;
                }

                await Task.Run(() =>
                {
                    if (result.Outcome != WavNormalizationOutcome.Converted)
                        File.Copy(sourceFile, target, true);
                    DeviceFlush.File(target);
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorLog.Write("Menu Builder: couldn't copy a sound to the unit", ex);
                skipped.Add($"\"{name}\" couldn't be copied to your unit: {ex.Message}");
                return false;
            }

            if (!existed)
                context.FilesOnUnit++;
        }

        siblings.Add(new PlaylistNodeViewModel(new PlaylistNode { Name = name, IsDirectory = false }, false, parent));
        return true;
    }

    private static PlaylistNodeViewModel? FindChildFolder(IEnumerable<PlaylistNodeViewModel> siblings, string name) =>
        siblings.FirstOrDefault(n => n.IsDirectory && string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The collection that holds <paramref name="node"/>: its parent's children, or the top level.</summary>
    private static ObservableCollection<PlaylistNodeViewModel> SiblingsOf(PlaylistNodeViewModel node, ObservableCollection<PlaylistNodeViewModel> roots) =>
        node.Parent?.Children ?? roots;

    private bool IsDeletableSound(PlaylistNodeViewModel node) => !node.IsDirectory && !node.IsUnresolved;
}
