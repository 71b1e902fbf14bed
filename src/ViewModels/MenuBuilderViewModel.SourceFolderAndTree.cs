/*
 * Handles the commands that act on the source folder and the playlist tree: auto-building from the
 * connected device, clearing, converting and deleting source files, and expanding or collapsing
 * nodes. Auto Build, Clear and Delete ask for confirmation before changing anything. Playlist
 * changes replace or empty PlaylistTree, reset selection, mark the playlist dirty and recount the
 * summary. File operations set IsBusy and a status text, yield one render pass, do the work, clear
 * the busy state in finally, and then reload the source folder before reporting errors or success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

public partial class MenuBuilderViewModel : ViewModelBase, IDisposable
{
    [RelayCommand]
    private async Task AutoBuildAsync()
    {
        // The field is copied to a local so that the null check and the build use the same device,
        // even if the field changes while the dialog is awaited.
        ConnectedDevice? device = _connectedDevice;
        if (device == null)
        {
            return;
        }

        bool confirmed = await _inputDialogs.ShowConfirmAsync(
            "Auto Build",
            "This replaces everything in this playlist with your device's real folder structure, mirrored as-is. This won't affect your device until you Save.",
            "Build");
        if (!confirmed)
        {
            return;
        }

        // The device's folder structure replaces the whole tree. RebuildPlaylistTree also resets
        // selection and recounts the summary.
        IReadOnlyList<PlaylistNode> nodes = _playlists.BuildFromDevice(device);
        RebuildPlaylistTree(nodes);
        _selectedNode = null;
        MarkDirty();
        RefreshPlaylistSummary();
    }

    [RelayCommand]
    private async Task BrowseSourceFolderAsync()
    {
        string? folder = await _fileDialog.PickFolderAsync("Select your sound source folder", SourceFolderPath);
        if (string.IsNullOrEmpty(folder))
        {
            return;
        }

        // Both paths point at the picked folder and the search text is emptied, so the reload
        // starts at that folder with no filter.
        SourceFolderPath = folder;
        CurrentSourcePath = folder;
        SourceSearchText = string.Empty;
        LoadSourceFolder();
    }

    [RelayCommand]
    private async Task ClearAsync()
    {
        bool confirmed = await _inputDialogs.ShowConfirmAsync(
            "Clear Playlist",
            "Remove everything from the playlist? This won't affect your device until you Save.",
            "Clear");
        if (!confirmed)
        {
            return;
        }

        // The tree is emptied directly rather than rebuilt, so the empty-state flag and the
        // CanExecute of the Clear, Expand and Collapse commands are raised here by hand.
        PlaylistTree.Clear();
        _selectedNode = null;
        MarkDirty();
        ResetPlaylistSelection();
        OnPropertyChanged(nameof(HasNoPlaylist));
        RefreshPlaylistSummary();
        ClearCommand.NotifyCanExecuteChanged();
        ExpandAllPlaylistNodesCommand.NotifyCanExecuteChanged();
        CollapseAllPlaylistNodesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Each posted success message increments _insertSuccessGeneration, and this delayed clear only
    /// acts if its generation is still the latest. Example: message A gets generation 1, and
    /// message B gets generation 2 two seconds later. A's timer fires at 3s, sees 2 ≠ 1, and leaves
    /// B showing. B's timer clears it at 5s.
    /// </summary>
    private async Task ClearInsertSuccessLaterAsync(int generation, int delaySeconds = 3)
    {
        await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
        if (_insertSuccessGeneration == generation)
        {
            InsertSuccessMessage = null;
            HasInsertSuccessMessage = false;
        }
    }

    [RelayCommand]
    private async Task ConvertSourceFileAsync(SoundFileItem? item)
    {
        // Ignored for a null item, for one that needs no conversion, or while another operation
        // holds IsBusy.
        if (item == null || !item.NeedsConversion || IsBusy)
        {
            return;
        }

        // Playback is stopped and all previous error and success messages are cleared before any
        // file is touched.
        StopPlayback();
        IsBusy = true;
        IsConvertingFile = true;
        InsertStatusText = $"Converting \"{item.FileName}\"…";
        PlaylistError = null;
        HasPlaylistError = false;
        InsertSuccessMessage = null;
        HasInsertSuccessMessage = false;
        // Let the status render before the conversion starts.
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Render);

        string? error = null;
        string? convertedName = null;
        try
        {
            // A successful result can still carry an undeleted original path. That case is
            // reported as an error even though the converted file exists.
            AudioConversionResult result = await _conversionService.ConvertAsync(item.FullPath, true);
            if (result.Succeeded)
            {
                convertedName = Path.GetFileName(result.OutputPath);
                if (result.UndeletedOriginalPath != null)
                {
                    error = $"Converted \"{item.FileName}\" to \"{convertedName}\", but the original couldn't be deleted. Please delete \"{item.FileName}\" manually (it may be locked or read-only).";
                }
            }
            else
            {
                error = $"Couldn't convert \"{item.FileName}\": {result.ErrorMessage}";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("ConvertSourceFile failed", ex);
            error = $"Couldn't convert \"{item.FileName}\": {ex.Message}";
        }
        finally
        {
            IsConvertingFile = false;
            IsBusy = false;
            InsertStatusText = null;
        }

        // The folder is reloaded whatever the outcome, so the list shows what the conversion left
        // on disk. On error no success message is posted.
        LoadSourceFolder();
        if (error != null)
        {
            SourceFolderError = error;
            HasSourceFolderError = true;
            return;
        }

        InsertSuccessMessage = $"Converted \"{item.FileName}\" to \"{convertedName}\".";
        HasInsertSuccessMessage = true;
        // The returned task is discarded on purpose, so the message clears itself three seconds
        // later without blocking this command.
        _ = ClearInsertSuccessLaterAsync(++_insertSuccessGeneration, 3);
    }

    [RelayCommand]
    private async Task DeleteSelectedSourceItemsAsync()
    {
        // Selected items that have already vanished from disk are dropped, so they are neither
        // counted in the prompt nor deleted.
        List<SoundFileItem> items = _selectedSoundFiles
            .Where(item => File.Exists(item.FullPath) || Directory.Exists(item.FullPath))
            .ToList();
        if (items.Count == 0)
        {
            return;
        }

        int folderCount = items.Count(item => item.IsFolder);
        int fileCount = items.Count - folderCount;
        string description;
        // A single item is shown by name, whatever its type. Otherwise the counts are used: 3
        // files and 0 folders gives "3 files", and 2 files and 1 folder gives "2 files and 1
        // folder".
        if (items.Count == 1)
        {
            description = $"\"{items[0].FileName}\"";
        }
        else if (folderCount == 0)
        {
            description = $"{fileCount} files";
        }
        else if (fileCount == 0)
        {
            description = $"{folderCount} folders";
        }
        else
        {
            description = $"{fileCount} file{(fileCount == 1 ? "" : "s")} and {folderCount} folder{(folderCount == 1 ? "" : "s")}";
        }

        string folderNote = folderCount > 0 ? " Everything inside a deleted folder goes too." : string.Empty;
        bool confirmed = await _inputDialogs.ShowConfirmAsync(
            "Delete from Source Folder",
            $"Permanently delete {description} from your computer?{folderNote} This can't be undone (it doesn't touch anything on your device).",
            "Delete");
        if (!confirmed)
        {
            return;
        }

        StopPlayback();
        IsBusy = true;
        InsertStatusText = items.Count == 1 ? $"Deleting \"{items[0].FileName}\"…" : $"Deleting {description}…";
        InsertProgressPercent = 0;
        PlaylistError = null;
        HasPlaylistError = false;
        InsertSuccessMessage = null;
        HasInsertSuccessMessage = false;
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Render);

        List<string> failures = new();
        int deleted = 0;
        try
        {
            // Deletion runs off the UI thread. The list and counter are only touched inside this
            // one lambda and are read after the await completes.
            await Task.Run(() =>
            {
                foreach (SoundFileItem item in items)
                {
                    // Each item has its own try, so one locked or read-only entry is recorded and
                    // the loop moves on to the rest.
                    try
                    {
                        if (item.IsFolder)
                        {
                            Directory.Delete(item.FullPath, recursive: true);
                        }
                        else
                        {
                            File.Delete(item.FullPath);
                        }

                        deleted++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        failures.Add($"{item.FileName}: {ex.Message}");
                    }
                }
            });
        }
        finally
        {
            IsBusy = false;
            InsertStatusText = null;
        }

        LoadSourceFolder();
        if (failures.Count > 0)
        {
            // The count covers every failure, but only the first three details are listed. With 5
            // failures the text is "Couldn't delete 5 item(s) - a; b; c".
            SourceFolderError = $"Couldn't delete {failures.Count} item(s) - {string.Join("; ", failures.Take(3))}";
            HasSourceFolderError = true;
        }

        // A partial run shows both the error and the success message, with the success count
        // covering only the items actually removed.
        if (deleted > 0)
        {
            InsertSuccessMessage = deleted == 1
                ? "Deleted 1 item from the source folder."
                : $"Deleted {deleted} items from the source folder.";
            HasInsertSuccessMessage = true;
            _ = ClearInsertSuccessLaterAsync(++_insertSuccessGeneration, 3);
        }
    }
    /// <summary>
    /// Only the top-level nodes are wrapped here. Selection is reset because any old selection
    /// referred to view models that were just discarded.
    /// </summary>
    private void RebuildPlaylistTree(IReadOnlyList<PlaylistNode> nodes)
    {
        PlaylistTree.Clear();
        foreach (PlaylistNode node in nodes)
        {
            PlaylistTree.Add(new PlaylistNodeViewModel(node, false, null));
        }

        ResetPlaylistSelection();
        OnPropertyChanged(nameof(HasNoPlaylist));
        RefreshPlaylistSummary();
    }

    /// <summary>Recounts categories and sub-categories and the entries that match nothing on the unit.</summary>
    private void RefreshPlaylistSummary()
    {
        // Categories are the top-level directories. Sub-categories are the directory children of
        // top-level nodes, one level down only, so deeper folders are not counted.
        CategoryCount = PlaylistTree.Count(node => node.IsDirectory);
        SubCategoryCount = PlaylistTree.Sum(node => node.Children.Count(child => child.IsDirectory));
        IReadOnlyList<string> unresolved = GetUnresolvedPaths(PlaylistTree);
        HasUnresolvedFiles = unresolved.Count > 0;
        UnresolvedFilesMessage = unresolved.Count == 0
            ? null
            : $"{unresolved.Count} playlist {(unresolved.Count == 1 ? "entry doesn't" : "entries don't")} match anything on your unit. Remove them before saving.";
    }

    private void ResetPlaylistSelection()
    {
        // Every selected view model is unflagged before the collections are emptied, so no node
        // keeps a stale highlight once it is no longer tracked.
        foreach (PlaylistNodeViewModel node in _multiSelection)
        {
            node.IsSelected = false;
        }

        if (_selectedNode is not null)
        {
            _selectedNode.IsSelected = false;
        }

        _multiSelection.Clear();
        _selectedNode = null;
        _selectionAnchor = null;
        OnPropertyChanged(nameof(HasMultiSelection));
    }

    [RelayCommand]
    private void ExpandAllPlaylistNodes() => SetExpanded(PlaylistTree, true);

    [RelayCommand]
    private void CollapseAllPlaylistNodes() => SetExpanded(PlaylistTree, false);

    /// <summary>
    /// The recursion descends only through directory nodes, which are the only nodes it expands or
    /// collapses.
    /// </summary>
    private static void SetExpanded(IEnumerable<PlaylistNodeViewModel> nodes, bool expanded)
    {
        foreach (PlaylistNodeViewModel node in nodes.Where(node => node.IsDirectory))
        {
            node.IsExpanded = expanded;
            SetExpanded(node.Children, expanded);
        }
    }
}
