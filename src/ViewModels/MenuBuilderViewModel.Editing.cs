/*
 * Implements the editing side of the playlist tree: adding a category, renaming, removing or
 * deleting entries, single and multi-row selection, and reordering by drag. Commands that touch
 * the unit's files do the file-system work first and change the tree only after it succeeds, then
 * call MarkDirty and, for those file changes, WritePlaylistBackIfConnected so the playlist is
 * written at once. Selection lives in _selectedNode, _selectionAnchor and _multiSelection; the
 * three selection methods keep them consistent, and RemoveSelectedAsync reads them. Protected
 * nodes are refused for rename, move and adding inside, and may be removed only once their
 * top-level folder holds no installed files. Errors surface through PlaylistError and
 * HasPlaylistError, which the add, rename and remove paths clear before they start.
 */
using SelsaRa.App.Models;
using SelsaRa.App.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;

namespace SelsaRa.App.ViewModels;

/// <summary>
/// Backs the playlist builder: the editable playlist tree and the commands
/// that add, rename and remove its entries, mirroring those changes on the unit.
/// </summary>
public partial class MenuBuilderViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// The toolkit generates an async command property from this method.
    /// </summary>
    [RelayCommand]
    private async Task AddFolderAsync()
    {
        // Copied to a local so the same unit is used across every await below, even if the field
        // changes meanwhile.
        var device = _connectedDevice;
        if (device is null)
        {
            return;
        }

        PlaylistError = null;
        HasPlaylistError = false;

        // Parent is null for a top-level add; the hint text goes into the dialog.
        var (parent, hint) = AddTargetDescription();
        if (parent is not null && parent.IsProtected)
        {
            // The new category goes inside the selected node, so with a
            // protected node selected we'd be writing a folder inside the
            // protected subtree.
            PlaylistError = "\"ProHunt Imported\" is locked, so a new category can't be added inside it. "
                + "Select another category (or nothing) and try again.";
            HasPlaylistError = true;
            return;
        }

        // The collection the new folder will join, and the one the duplicate check below searches.
        var siblings = parent?.Children ?? PlaylistTree;

        var name = await _inputDialogs.ShowTextInputAsync(
            "New Category",
            hint,
            "Create",
            null,
            32,
            true);

        // A cancelled or empty entry ends the command with nothing changed.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // Case-insensitive, so an existing "Drums" blocks "drums".
        if (siblings.Any(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            PlaylistError = $"\"{name}\" is already used here.";
            HasPlaylistError = true;
            return;
        }

        // The folder is made or found on the unit before the tree changes, so a failure leaves the
        // tree as it was.
        if (!DroppedFolderPlanner.TryResolveOrCreateDeviceFolder(DeviceFolder(device, parent), name, out _, out var error))
        {
            PlaylistError = error;
            HasPlaylistError = true;
            return;
        }

        // A new category starts collapsed and without children.
        var folder = new PlaylistNodeViewModel(new PlaylistNode
        {
            Name = name!,
            IsDirectory = true
        }, isExpanded: false, parent: parent);
        siblings.Add(folder);
        if (parent is not null)
        {
            // Expanded so the new child is visible under its parent.
            parent.IsExpanded = true;
        }
        device.InvalidateSoundListCache();

        MarkDirty();
        RefreshPlaylistSummary();
        OnPropertyChanged(nameof(HasNoPlaylist));
        // Written now rather than by the auto-save timer, because the folder already exists on the
        // unit.
        WritePlaylistBackIfConnected();
    }

    /// <summary>
    /// Prepares a dropped sound to the connected unit's audio spec, then moves
    /// the prepared copy over off the UI thread.
    /// </summary>
    private async Task<WavNormalizationResult> ConvertOnDropAsync(string displayName, string sourcePath)
    {
        var targetDevice = _connectedDevice;
        if (targetDevice is null)
        {
            // With no unit connected nothing is prepared, counted or moved.
            return WavNormalizationResult.NotNeeded;
        }

        WavNormalizationResult result;
        try
        {
            // The callback lets the normalizer raise the busy flag; the finally clears it even
            // when preparation throws.
            result = await _normalizer.PrepareAsync(sourcePath, targetDevice.Profile.AudioSpec, () => IsConvertingFile = true);
        }
        finally
        {
            IsConvertingFile = false;
        }

        // An already compatible file needs no copy, so it is only counted and nothing is moved.
        if (result.Outcome == WavNormalizationOutcome.NotNeeded)
        {
            _compatibleDropCount++;
            return result;
        }

        if (result.Outcome == WavNormalizationOutcome.Failed) return result;
        // Only real conversions are recorded; any outcome other than NotNeeded or Failed still has
        // its temp folder moved below.
        if (result.Outcome == WavNormalizationOutcome.Converted)
        {
            _recentConversions.Add(result);
        }

        // The move runs on the thread pool so file copying does not block the UI thread.
        await Task.Run(() => NormalizedDropHelper.MoveToDeviceFolder(result.TempFolder, DroppedFolderPlanner.DeviceSoundsPath));
        return result;
    }

    private static async Task<bool> HasInstalledProHuntFilesAsync(ConnectedDevice device, PlaylistNodeViewModel node)
    {
        // The node's location on the unit, built from its parent's unit folder and its own name.
        var path = Path.Combine(DeviceFolder(device, node.Parent), node.Name);
        try
        {
            return await Task.Run(() => ProHuntPackFolder.InstalledFileCount(path) > 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Can't see the files, so assume the worst.
            ErrorLog.Write("Menu Builder: couldn't check the ProHunt Imported folder", ex);
            // Returning true makes RemoveSelectedAsync refuse the removal when the folder can't be
            // read.
            return true;
        }
    }

    /// <summary>
    /// Asks whether to drop the entries from the playlist only or to delete their files too, then
    /// does one or the other.
    /// </summary>
    private async Task RemoveNodesAsync(ConnectedDevice device, IReadOnlyList<PlaylistNodeViewModel> nodes)
    {
        const string removeOnly = "Remove from playlist only";
        const string deleteFromUnit = "Delete from unit";

        if (nodes.Count == 0)
        {
            return;
        }

        bool deleteFiles;
        // Unresolved nodes have no file left, so a simple confirm replaces the two-way choice.
        if (nodes.All(node => node.IsUnresolved))
        {
            // Their files are gone from the unit already, so only the playlist entries can go.
            var confirmed = await _inputDialogs.ShowConfirmAsync(
                "Remove",
                nodes.Count != 1
                    ? $"Remove these {nodes.Count:N0} entries from the playlist? Their files are already missing from your unit."
                    : RemovalConfirmationMessage(nodes[0]),
                "Remove");

            if (!confirmed)
            {
                return;
            }

            deleteFiles = false;
        }
        else
        {
            // Only entries whose files exist are checked for script use.
            var paths = nodes
                .Where(node => !node.IsUnresolved)
                .Select(node => Path.Combine(DeviceFolder(device, node.Parent), node.Name))
                .ToList();
            // Script usage is counted on the thread pool before the dialog opens, so the warning
            // can be added to its text.
            var scriptCount = await Task.Run(() => ScriptSoundUsage.CountScriptsPlaying(device, paths));

            var single = nodes.Count == 1;
            // Wording switches on the count: one node is quoted by name, three nodes read "these 3
            // sounds" and "their files".
            var message = $"Remove {(single ? "\"" + nodes[0].Name + "\"" : $"these {nodes.Count:N0} sounds")} from the playlist only, or delete {(single ? "its file" : "their files")} from your unit too?\n\n"
                + $"\"{removeOnly}\" keeps the file{(single ? "" : "s")} on your unit; {(single ? "it" : "they")} just won't show in the remote's menu. "
                + $"\"{deleteFromUnit}\" erases {(single ? "the file" : "the files")} from your unit, and that can't be undone.";
            // The warning is appended only when at least one script plays one of these sounds.
            var scriptNote = scriptCount <= 0
                ? string.Empty
                : $"\n\n{scriptCount:N0} SolraNex script{(scriptCount == 1 ? "" : "s")} play{(scriptCount == 1 ? "s" : "")} {(single ? "this sound" : "some of these sounds")} and would have nothing to play at that step if you delete.";

            var choice = await _inputDialogs.ShowChoiceDialogAsync(
                single ? "Remove or delete this sound?" : "Remove or delete these sounds?",
                message + scriptNote,
                new[] { removeOnly, deleteFromUnit },
                null);

            // A null choice means the dialog was dismissed; nothing changes.
            if (choice is null)
            {
                return;
            }

            deleteFiles = choice == deleteFromUnit;
        }

        PlaylistError = null;
        HasPlaylistError = false;

        if (deleteFiles)
        {
            // The delete path returns here, so the playlist-only steps below do not run for it.
            await DeleteFromDeviceAsync(device, nodes);
            return;
        }

        // IsInPlaylist skips nodes already detached, such as one whose category was removed
        // earlier in this loop.
        foreach (var node in nodes.Where(IsInPlaylist))
        {
            SiblingsOf(node, PlaylistTree).Remove(node);
        }

        // Selection is cleared because the removed rows may have been selected; no immediate write
        // follows since no file changed, so the scheduled save covers it.
        SelectPlaylistNode(null);
        MarkDirty();
        RefreshPlaylistSummary();
        OnPropertyChanged(nameof(HasNoPlaylist));
    }

    [RelayCommand]
    private async Task RenameSelectedAsync()
    {
        var device = _connectedDevice;
        if (device is null)
        {
            return;
        }

        var node = _selectedNode;
        if (node is null)
        {
            return;
        }

        // Protected entries are never renamed; the alert text differs for folders and sounds.
        if (node.IsProtected)
        {
            await _inputDialogs.ShowAlertAsync(
                "Can't Rename This",
                node.IsDirectory
                    ? "\"" + node.Name + "\" is part of the sounds your imported SolraNex scripts play. Those scripts find the sounds by their exact folder names, so renaming would silence them."
                    : "\"" + node.Name + "\" belongs to an imported SolraNex script. The script finds it by its exact name, so renaming it would silence that step.");
            return;
        }

        PlaylistError = null;
        HasPlaylistError = false;

        var isDirectory = node.IsDirectory;
        // Sounds keep their extension: for "kick.wav" the dialog shows "kick", and entering
        // "snare" yields "snare.wav".
        var extension = isDirectory ? string.Empty : Path.GetExtension(node.Name);
        var currentName = isDirectory ? node.Name : Path.GetFileNameWithoutExtension(node.Name);

        var newName = await _inputDialogs.ShowTextInputAsync(
            isDirectory ? "Rename Category" : "Rename Sound",
            isDirectory ? "" : "The " + extension + " extension is kept automatically.",
            "Rename",
            currentName,
            32,
            isDirectory);

        // Counts ancestors, so a top-level entry has depth 0; used only in the log context.
        var depth = 0;
        for (var ancestor = node.Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            depth++;
        }

        var context = $"{(isDirectory ? "folder" : "file")}, depth {depth}, unsaved edits: {IsDirty}";

        // Compared case-sensitively, so "Kick" to "kick" still proceeds as a rename.
        if (string.IsNullOrEmpty(newName) || newName == currentName)
        {
            ErrorLog.Write($"Menu Builder rename: nothing to do ({context}, {(string.IsNullOrEmpty(newName) ? "dialog cancelled or empty" : "name unchanged")})", null);
            return;
        }

        var fullName = newName + extension;
        var folder = DeviceFolder(device, node.Parent);
        var oldPath = Path.Combine(folder, node.Name);
        var newPath = Path.Combine(folder, fullName);
        // When the paths differ only in case, the existence check below is skipped, since on a
        // case-insensitive file system the "target" is the source itself.
        var caseOnly = string.Equals(newPath, oldPath, StringComparison.OrdinalIgnoreCase);

        try
        {
            if (!caseOnly && (Directory.Exists(newPath) || File.Exists(newPath)))
            {
                ErrorLog.Write("Menu Builder rename: target already exists (" + context + ")", null);
                PlaylistError = "\"" + fullName + "\" already exists there.";
                HasPlaylistError = true;
                return;
            }

            // A missing source is only logged; the move is still tried, and its error lands in the
            // catch below.
            if (isDirectory ? !Directory.Exists(oldPath) : !File.Exists(oldPath))
            {
                ErrorLog.Write("Menu Builder rename: source missing on the unit (" + context + ")", null);
            }

            if (isDirectory)
            {
                Directory.Move(oldPath, newPath);
            }
            else
            {
                File.Move(oldPath, newPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Menu Builder rename failed (" + context + ")", ex);
            PlaylistError = "Couldn't rename \"" + node.Name + "\": " + ex.Message;
            HasPlaylistError = true;
            return;
        }

        // The node is replaced by a new view model at the same index, carrying its children,
        // unresolved flag, expansion and parent.
        var siblings = SiblingsOf(node, PlaylistTree);
        var index = siblings.IndexOf(node);
        ErrorLog.Write($"Menu Builder rename: renamed on the unit ({context}); node found in tree at index {index} of {siblings.Count}, selected: {ReferenceEquals(_selectedNode, node)}", null);

        var renamed = new PlaylistNodeViewModel(new PlaylistNode
        {
            Name = fullName,
            IsDirectory = isDirectory,
            IsUnresolved = node.IsUnresolved,
            Children = node.ToModel().Children
        }, isExpanded: node.IsExpanded, parent: node.Parent);
        siblings[index] = renamed;

        // Selection is moved to the replacement so it does not point at the discarded object.
        if (ReferenceEquals(_selectedNode, node))
        {
            _selectedNode = renamed;
            renamed.IsSelected = true;
        }

        // The cache is dropped and the playlist written now, since the unit's files already carry
        // the new name.
        device.InvalidateSoundListCache();
        MarkDirty();
        WritePlaylistBackIfConnected();
    }
    /// <summary>Takes the selected entries (all selected sounds, or the one selected row) out of the playlist, or off the unit.</summary>
    [RelayCommand]
    private async Task RemoveSelectedAsync()
    {
        var device = _connectedDevice;
        if (device is null)
        {
            return;
        }

        // A multi-selection of sounds wins; otherwise the single selected row, or nothing.
        IReadOnlyList<PlaylistNodeViewModel> nodes = _multiSelection.Count > 0
            ? GetSelectedSoundsInOrder()
            : _selectedNode is null ? Array.Empty<PlaylistNodeViewModel>() : new[] { _selectedNode };
        // Only the first protected node is checked; the climb below reaches its top-level locked
        // folder.
        var locked = nodes.FirstOrDefault(node => node.IsProtected);
        if (locked is not null)
        {
            while (locked.Parent is not null)
            {
                locked = locked.Parent;
            }

            // The locked folder may go only once none of its imported sounds are left on the unit.
            if (await HasInstalledProHuntFilesAsync(device, locked))
            {
                await _inputDialogs.ShowAlertAsync(
                    "Can't Remove This",
                    "\"" + locked.Name + "\" holds the sounds your imported SolraNex scripts play. Those scripts find the sounds by their exact names, so they stay in the playlist.");
                return;
            }
        }

        await RemoveNodesAsync(device, nodes);
    }

    /// <summary>Selects one row (or nothing), dropping any multi-selection.</summary>
    [RelayCommand]
    private void SelectPlaylistNode(PlaylistNodeViewModel? node)
    {
        // Earlier selection flags are cleared before the new row is marked.
        ResetPlaylistSelection();
        _selectedNode = node;
        _selectionAnchor = node;
        if (node is not null)
        {
            node.IsSelected = true;
            // Only sounds enter the multi-selection, so a selected folder leaves it empty and
            // RemoveSelectedAsync falls back to _selectedNode.
            if (!node.IsDirectory)
            {
                _multiSelection.Add(node);
            }
        }
    }

    /// <summary>Ctrl/Cmd-click: adds or removes a sound; a selection only spans one category.</summary>
    public void ToggleSoundInSelection(PlaylistNodeViewModel node)
    {
        // A folder selection, no selection, or a sound in another category restarts selection at
        // this row, keeping a selection inside one category.
        if (_selectedNode is null || _selectedNode.IsDirectory || !ReferenceEquals(_selectedNode.Parent, node.Parent))
        {
            SelectPlaylistNode(node);
            return;
        }

        // Removing a sound makes the last remaining one current, or null once none are left.
        if (_multiSelection.Remove(node))
        {
            node.IsSelected = false;
            _selectedNode = _multiSelection.LastOrDefault();
        }
        else
        {
            _multiSelection.Add(node);
            node.IsSelected = true;
            _selectedNode = node;
        }

        // The clicked row becomes the anchor for a following shift-click.
        _selectionAnchor = node;
        OnPropertyChanged(nameof(HasMultiSelection));
    }

    /// <summary>Shift-click: selects the sounds from the last clicked one to this one.</summary>
    public void ExtendSoundSelectionTo(PlaylistNodeViewModel node)
    {
        var anchor = _selectionAnchor;
        // Without an anchor in the same category, a shift-click acts like a plain click.
        if (anchor is null || !ReferenceEquals(anchor.Parent, node.Parent))
        {
            SelectPlaylistNode(node);
            return;
        }

        // The range runs between anchor and node among their siblings and keeps sounds only.
        var range = PlaylistMultiSelect.Range(SiblingsOf(node, PlaylistTree), anchor, node, n => !n.IsDirectory);
        ResetPlaylistSelection();
        foreach (var sound in range)
        {
            sound.IsSelected = true;
            _multiSelection.Add(sound);
        }

        _selectedNode = node;
        // The anchor is set again after the reset so successive shift-clicks extend from the same
        // starting row.
        _selectionAnchor = anchor;
        OnPropertyChanged(nameof(HasMultiSelection));
    }

    /// <summary>
    /// All selected sounds share one parent, so the first one's siblings give the order for the
    /// whole set.
    /// </summary>
    public IReadOnlyList<PlaylistNodeViewModel> GetSelectedSoundsInOrder() =>
        _multiSelection.Count == 0
            ? Array.Empty<PlaylistNodeViewModel>()
            : PlaylistMultiSelect.InSiblingOrder(SiblingsOf(_multiSelection[0], PlaylistTree), _multiSelection);

    public bool CanMovePlaylistNode(PlaylistNodeViewModel node, PlaylistNodeViewModel? target) =>
        CanMovePlaylistNodes(new[] { node }, target);

    /// <summary>
    /// Entries are rearranged within their own category: dropped on a row of that category they go
    /// before it, dropped on the category itself (or the blank area, for top-level rows) they go
    /// to its end. A move never crosses folders, so the files on the unit stay where they are.
    /// </summary>
    public bool CanMovePlaylistNodes(PlaylistNodeViewModel[] nodes, PlaylistNodeViewModel? target)
    {
        // Refused while work is blocked, for an empty set, when anything involved is protected, or
        // when a node is dropped on itself.
        if (IsWorkBlocked || nodes.Length == 0 || target?.IsProtected == true
            || nodes.Any(node => node.IsProtected || ReferenceEquals(node, target)))
        {
            return false;
        }

        // All dragged nodes must share a parent.
        var parent = nodes[0].Parent;
        if (nodes.Any(node => !ReferenceEquals(node.Parent, parent)))
        {
            return false;
        }

        // A null target is allowed only for top-level rows; otherwise the target must be the
        // shared parent (append) or one of its children (insert before).
        return target is null
            ? parent is null
            : ReferenceEquals(target, parent) || ReferenceEquals(target.Parent, parent);
    }

    public void MovePlaylistNode(PlaylistNodeViewModel node, PlaylistNodeViewModel? target) =>
        MovePlaylistNodes(new[] { node }, target);

    public void MovePlaylistNodes(PlaylistNodeViewModel[] nodes, PlaylistNodeViewModel? target)
    {
        if (!CanMovePlaylistNodes(nodes, target))
        {
            return;
        }

        var siblings = SiblingsOf(nodes[0], PlaylistTree);
        // Dropping on the parent, or on blank space, appends to the end.
        var toEnd = target is null || ReferenceEquals(target, nodes[0].Parent);
        foreach (var node in nodes)
        {
            siblings.Remove(node);
        }

        // The index is taken after the dragged nodes are removed, so it reflects the remaining
        // rows; it is unused when appending.
        var targetIndex = toEnd ? 0 : siblings.IndexOf(target!);
        for (var i = 0; i < nodes.Length; i++)
        {
            siblings.Insert(PlaylistMultiSelect.InsertIndex(toEnd, siblings.Count, targetIndex, i), nodes[i]);
        }

        // Only the order changes, not any file on the unit, so the scheduled save is enough.
        MarkDirty();
    }

    /// <summary>
    /// Shows why a drag or drop touching the locked "ProHunt Imported" folder is refused.
    /// Returns true when it is refused.
    /// </summary>
    public bool ExplainProtectedBlock(PlaylistNodeViewModel? node, PlaylistNodeViewModel? target)
    {
        // Nothing is shown unless the dragged node or the target is protected.
        if (node?.IsProtected != true && target?.IsProtected != true)
        {
            return false;
        }

        PlaylistError = "\"ProHunt Imported\" is locked: imported SolraNex scripts find its sounds by their exact places, so nothing in it can be moved and nothing can be added to it.";
        HasPlaylistError = true;
        return true;
    }

    /// <summary>Marks the playlist as changed and schedules the background save.</summary>
    private void MarkDirty()
    {
        // Each edit restarts the delay so the save runs once changes pause.
        IsDirty = true;
        ScheduleAutoSave(AutoSaveDelaySeconds);
    }

    /// <summary>
    /// Writes the playlist to the unit right away, after a change that already touched the unit's
    /// files (new category, rename, delete), so PlayList.txt keeps matching them.
    /// </summary>
    private void WritePlaylistBackIfConnected()
    {
        var device = _connectedDevice;
        if (device is null)
        {
            return;
        }

        // The pending timer is stopped so the scheduled save does not repeat this one; the task is
        // stored, not awaited, so the caller does not wait.
        _autoSaveTimer?.Stop();
        PendingAutoSaveTask = SaveWorkspaceAsync(device, true);
    }

    /// <summary>Where a new category goes: inside the selected category (or the selected sound's), never below a sub-category.</summary>
    private (PlaylistNodeViewModel? Parent, string Hint) AddTargetDescription()
    {
        // A sound's category stands in for the sound, then one level is climbed: with a sound in
        // A/B selected, the new category goes into A.
        var parent = _selectedNode is null ? null : _selectedNode.IsDirectory ? _selectedNode : _selectedNode.Parent;
        if (parent?.Parent is not null)
        {
            parent = parent.Parent;
        }

        return (parent, parent is null
            ? "The new category goes at the top level of the playlist."
            : "The new sub-category goes inside \"" + parent.Name + "\".");
    }

    /// <summary>The unit folder that holds the entries of <paramref name="folder"/> (the sounds folder for the top level).</summary>
    private static string DeviceFolder(ConnectedDevice device, PlaylistNodeViewModel? folder) =>
        folder is null ? device.SoundsPath : device.GetDevicePath(folder.FullPath);

    /// <summary>
    /// Used for a single unresolved entry, whose file is already gone.
    /// </summary>
    private static string RemovalConfirmationMessage(PlaylistNodeViewModel node) =>
        "Remove \"" + node.Name + "\" from the playlist? Its file is already missing from your unit.";

    /// <summary>
    /// True only when the node and every ancestor still sit in their sibling collections.
    /// </summary>
    private bool IsInPlaylist(PlaylistNodeViewModel node) =>
        SiblingsOf(node, PlaylistTree).Contains(node) && (node.Parent is null || IsInPlaylist(node.Parent));
}
