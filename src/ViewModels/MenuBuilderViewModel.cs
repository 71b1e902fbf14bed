using System;
using System.Collections.Generic;
using System.IO;

namespace SelsaRa.App.ViewModels;

public partial class MenuBuilderViewModel : ViewModelBase, IDisposable
{
    // --- Sound browser (source pane / floating source window) ---
    private static readonly string DefaultSoundsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BELTELIX", "Sounds");
    private static readonly string[] SoundExtensions = { ".32b", ".24b", ".16b", ".xfp", ".wav" };

    private void OnPlayingSoundChanged(bool isPlaying)
    {
        IsPlayingSound = isPlaying;
    }

    private readonly record struct DropItem(string Path, bool IsDirectory, bool AlreadyOnDevice);

    // Count the file nodes under the given nodes, recursing into directories.
    internal static int ConvertSourceFile(IEnumerable<PlaylistNodeViewModel> nodes)
    {
        var count = 0;
        foreach (var node in nodes)
        {
            // An empty directory adds 0, and only files count. For example, a top-level file plus
            // a folder holding two files gives 3.
            count += node.IsDirectory ? ConvertSourceFile(node.Children) : 1;
        }
        return count;
    }

    // Forget the disconnected device: stop playback and reset the device tree,
    // the playlist and every status/summary value tied to them.
    private void ClearDeviceState()
    {
        StopPlayback();
        IsDeviceConnected = false;
        DeviceTree.Clear();
        HasNoSoundsOnDevice = false;
        CheckedFileCount = 0;
        FilesUsed = 0;
        CategoriesUsed = 0;
        FreeSpaceText = "—";
        FreeSpaceUsedPercent = 0d;
        PlaylistTree.Clear();
        loadedPlaylist = null;
        IsDirty = false;
        // The timer may be null, and stopping it drops any pending autosave tick.
        autoSaveTimer?.Stop();
        AutoSavedText = null;
        HasAutoSaveFailed = false;
        HasUnsyncedSave = false;
        CategoryCount = 0;
        SubCategoryCount = 0;
        HasUnresolvedFiles = false;
        UnresolvedFilesMessage = null;
        PlaylistError = null;
        HasPlaylistError = false;
        RestoredFromStashMessage = null;
        HasRestoredFromStashMessage = false;
        // Raised by name after the playlist fields above are reset, so bindings read the cleared
        // state.
        OnPropertyChanged("HasNoPlaylist");
        NotifyTemplateSettingsChanged();
        // These run last, once both trees are empty, so each command's enabled state is
        // re-evaluated against the cleared trees.
        ClearCommand.NotifyCanExecuteChanged();
        ExpandAllPlaylistNodesCommand.NotifyCanExecuteChanged();
        CollapseAllPlaylistNodesCommand.NotifyCanExecuteChanged();
    }

    private sealed class ProgressCounter
    {
        public int Total;
        public int Processed;
    }
}
