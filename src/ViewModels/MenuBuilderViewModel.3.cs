using System.Collections.ObjectModel;
using System.IO.Compression;
using Avalonia.Threading;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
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
            FindNodeContainer(node, PlaylistTree).Remove(node);

        SelectPlaylistNode(null);

        WritePlaylistBackIfConnected();
        RebuildDrivePathInfos();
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
    public async Task ImportFolderToPlaylistAsync(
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
        var entries = new List<DropEntry>();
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
                        entries.Add(new DropEntry(entry, true, false));
                    else if (File.Exists(entry))
                        entries.Add(new DropEntry(entry, false, false));
                }
            }
            else if (Directory.Exists(path))
                entries.Add(new DropEntry(path, true, false));
            else if (File.Exists(path))
                entries.Add(new DropEntry(path, false, false));
        }

        if (entries.Count > 0)
        {
            var (parent, index) = ResolveInsertionPoint(target);
            await AddEntriesToPlaylistAsync(device, parent, entries, index);
        }

        // Temporary folders are removed only after the entries have been added, because the import
        // reads files from them. An exception from the add skips this cleanup.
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
    public async Task AddToPlaylistAsync()
    {
        var device = _connectedDevice;
        if (device is null)
            return;

        // The insertion point comes from the playlist selection at call time. A null selection is
        // passed to ResolveInsertionPoint unchanged.
        var (parent, index) = ResolveInsertionPoint(_selectedPlaylistNode);
        if (IsShowingDeviceTreePanel)
        {
            var selected = new List<DeviceTreeNodeViewModel>();
            CollectCheckedNodes(DeviceTree, selected);
            if (selected.Count == 0)
                return;
            // Entries from the device tree are marked with true as their third argument, unlike
            // dropped paths and selected sound files.
            var entries = selected.Select(n => new DropEntry(n.FullPath, n.IsDirectory, true)).ToList();
            await AddEntriesToPlaylistAsync(device, parent, entries, index);
        }
        else
        {
            if (_selectedSoundFiles.Count == 0)
                return;
            var entries = _selectedSoundFiles.Select(s => new DropEntry(s.FullPath, false, false)).ToList();
            await AddEntriesToPlaylistAsync(device, parent, entries, index);
        }
    }
}
