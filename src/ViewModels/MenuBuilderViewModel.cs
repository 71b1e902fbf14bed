/*
 * Backs the menu builder screen, which shows three things: the connected unit's folder tree and
 * usage, the playlist read from that unit, and a browsable list of sound files on this computer.
 * Device detection, work gate and sound preview events can arrive off the UI thread, so each
 * handler posts its work to the UI dispatcher before touching observable state. A connect runs
 * LoadDevice, which restores and loads the playlist and then calls RefreshDeviceTree. A disconnect
 * runs ClearDeviceState. A content change reloads everything, or only the tree when there are
 * unsaved edits. The source pane is rebuilt from disk by LoadSourceFolder whenever the folder or
 * the search text changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Audio;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

public partial class MenuBuilderViewModel : ViewModelBase, IDisposable
{
    // --- Sound browser (source pane / floating source window) ---
    private static readonly string DefaultSoundsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BELTELIX", "Sounds");
    /// <summary>
    /// Only files with one of these extensions are listed in the source pane. The match ignores
    /// case, so ".WAV" counts too.
    /// </summary>
    private static readonly string[] SoundExtensions = { ".32b", ".24b", ".16b", ".xfp", ".wav" };

    private void OnPlayingSoundChanged(bool isPlaying)
    {
        IsPlayingSound = isPlaying;
    }

    /// <summary>
    /// Immutable value describing one dropped path: whether it is a folder and whether it is
    /// already on the unit.
    /// </summary>
    private readonly record struct DropItem(string Path, bool IsDirectory, bool AlreadyOnDevice);

    // Count the file nodes under the given nodes, recursing into directories.
    internal static int CountFileNodes(IEnumerable<PlaylistNodeViewModel> nodes)
    {
        // A directory adds the count of its children and never counts itself. For example, a
        // folder holding two files, next to one loose file, gives 3, and an empty folder adds 0.
        var count = 0;
        foreach (var node in nodes)
        {
            count += node.IsDirectory ? CountFileNodes(node.Children) : 1;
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
        _loadedPlaylist = null;
        IsDirty = false;
        _autoSaveTimer?.Stop();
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
        // HasNoPlaylist is computed from PlaylistTree, so no generated setter raises its change;
        // it has to be announced by hand after the tree is cleared.
        OnPropertyChanged(nameof(HasNoPlaylist));
        NotifyWorkBlockedChanged();
        // These commands' can-execute state depends on the playlist and connection just reset, so
        // bound buttons must be told to re-query.
        ClearCommand.NotifyCanExecuteChanged();
        ExpandAllPlaylistNodesCommand.NotifyCanExecuteChanged();
        CollapseAllPlaylistNodesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Delay, in seconds, that the auto-save timer waits.
    /// </summary>
    private const int AutoSaveDelaySeconds = 5;

    private readonly IDeviceDetectionService _deviceDetection;
    private readonly IDeviceWorkGate _workGate;
    private readonly IInputDialogService _inputDialogs;
    private readonly IFolderPickerService _fileDialog;
    private readonly IAudioConversionService _conversionService;
    private readonly IPlaylistService _playlists;
    private readonly IWavNormalizationService _normalizer;
    private readonly ISoundPreviewService _audioPreview;
    private readonly INotificationSoundService _feedback;

    /// <summary>
    /// The unit whose tree and playlist are shown. It is null while none is connected, and handlers
    /// use that to skip device work.
    /// </summary>
    private ConnectedDevice? _connectedDevice;
    /// <summary>
    /// Result of the last playlist read. It is null after a failed read or a disconnect.
    /// </summary>
    private PlaylistLoadResult? _loadedPlaylist;
    private DispatcherTimer? _autoSaveTimer;
    private bool _autoSavePaused;
    private bool _disposed;
    private bool _isImportingDrop;
    private int _insertSuccessGeneration;
    private int _compatibleDropCount;
    /// <summary>
    /// Increased elsewhere when a new sound starts. OnPlaybackFinished compares against it to drop
    /// stale finish events.
    /// </summary>
    private int _playbackGeneration;
    private Action<bool>? _setPlayingState;
    private ProgressCounter? _dropProgress;
    private PlaylistNodeViewModel? _selectedNode;
    private PlaylistNodeViewModel? _selectionAnchor;
    /// <summary>
    /// Playlist nodes currently selected together; HasMultiSelection reads its count.
    /// </summary>
    private readonly List<PlaylistNodeViewModel> _multiSelection = new();
    /// <summary>
    /// Sound files picked in the source pane, never including the ".." row. It is emptied whenever
    /// the list is reloaded, because its items would no longer be on screen.
    /// </summary>
    private readonly List<SoundFileItem> _selectedSoundFiles = new();
    private readonly List<WavNormalizationResult> _recentConversions = new();

    [ObservableProperty] private bool _isPlayingSound;
    [ObservableProperty] private bool _isDeviceConnected;
    [ObservableProperty] private bool _hasNoSoundsOnDevice;
    [ObservableProperty] private int _checkedFileCount;
    [ObservableProperty] private int _filesUsed;
    [ObservableProperty] private int _categoriesUsed;
    [ObservableProperty] private string _freeSpaceText = "—";
    [ObservableProperty] private double _freeSpaceUsedPercent;
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private string? _autoSavedText;
    [ObservableProperty] private bool _hasAutoSaveFailed;
    [ObservableProperty] private bool _hasUnsyncedSave;
    [ObservableProperty] private int _categoryCount;
    [ObservableProperty] private int _subCategoryCount;
    [ObservableProperty] private bool _hasUnresolvedFiles;
    [ObservableProperty] private string? _unresolvedFilesMessage;
    [ObservableProperty] private string? _playlistError;
    [ObservableProperty] private bool _hasPlaylistError;
    [ObservableProperty] private string? _restoredFromStashMessage;
    [ObservableProperty] private bool _hasRestoredFromStashMessage;
    [ObservableProperty] private string? _insertSuccessMessage;
    [ObservableProperty] private bool _hasInsertSuccessMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isConvertingFile;
    [ObservableProperty] private string? _insertStatusText;
    [ObservableProperty] private int _insertProgressPercent;
    [ObservableProperty] private string? _sourceFolderPath;
    [ObservableProperty] private string? _currentSourcePath;
    [ObservableProperty] private string _sourceSearchText = string.Empty;
    [ObservableProperty] private string? _sourceFolderError;
    [ObservableProperty] private bool _hasSourceFolderError;
    [ObservableProperty] private string? _postSaveSyncMessage;
    [ObservableProperty] private bool _hasPostSaveSyncMessage;
    [ObservableProperty] private bool _isAutoSaving;
    [ObservableProperty] private bool _isDragInProgress;
    [ObservableProperty] private bool _isShowingDeviceTreePanel;

    public MenuBuilderViewModel(
        IDeviceDetectionService deviceDetection,
        IDeviceWorkGate workGate,
        IInputDialogService inputDialogs,
        IFolderPickerService fileDialog,
        IAudioConversionService conversionService,
        IPlaylistService playlists,
        IWavNormalizationService normalizer,
        ISoundPreviewService audioPreview,
        INotificationSoundService feedback)
    {
        _deviceDetection = deviceDetection;
        _workGate = workGate;
        _inputDialogs = inputDialogs;
        _fileDialog = fileDialog;
        _conversionService = conversionService;
        _playlists = playlists;
        _normalizer = normalizer;
        _audioPreview = audioPreview;
        _feedback = feedback;

        // The backing fields are set directly, so no change handlers run during construction.
        // LoadSourceFolder runs before any device is loaded, so this first listing judges
        // NeedsConversion against the firmware default spec.
        _sourceFolderPath = DefaultSoundsFolder;
        _currentSourcePath = DefaultSoundsFolder;
        LoadSourceFolder();

        // Handlers are attached only after the fields above are set, because every handler reads
        // them.
        _deviceDetection.DeviceConnected += OnDeviceConnected;
        _deviceDetection.DeviceDisconnected += OnDeviceDisconnected;
        _deviceDetection.DeviceContentChanged += OnDeviceContentChanged;
        _workGate.Changed += OnWorkGateChanged;
        _audioPreview.PlaybackFinished += OnPlaybackFinished;
        // A unit already attached when this view model is created is loaded right away instead of
        // waiting for a connect event.
        if (_deviceDetection.CurrentDevice is { } existing)
            LoadDevice(existing);
    }

    public ObservableCollection<PlaylistNodeViewModel> PlaylistTree { get; } = new();

    public ObservableCollection<DeviceTreeNodeViewModel> DeviceTree { get; } = new();

    /// <summary>Rows of the source list: an ".." row when inside a subfolder, folders, then sound files.</summary>
    public ObservableCollection<SoundFileItem> SourceFiles { get; } = new();

    /// <summary>
    /// Computed from the collection. Code that empties or fills PlaylistTree must raise this
    /// property's change itself.
    /// </summary>
    public bool HasNoPlaylist => PlaylistTree.Count == 0;

    /// <summary>
    /// True while a busy operation runs, a drop import is underway, or the shared work gate is held
    /// elsewhere. Each of these three sources has its own path that re-raises this property.
    /// </summary>
    public bool IsWorkBlocked => IsBusy || _isImportingDrop || _workGate.IsHeld;

    /// <summary>
    /// A single selected node does not count; two or more do.
    /// </summary>
    public bool HasMultiSelection => _multiSelection.Count > 1;

    /// <summary>The auto-save that is running, or a completed task.</summary>
    public Task PendingAutoSaveTask { get; private set; } = Task.CompletedTask;

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsWorkBlocked));

    /// <summary>
    /// Every edit of the search box rebuilds the whole source list from disk.
    /// </summary>
    partial void OnSourceSearchTextChanged(string value) => LoadSourceFolder();

    /// <summary>
    /// The gate's event is handled through Post, so the property change is raised on the UI thread.
    /// </summary>
    private void OnWorkGateChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(IsWorkBlocked)));

    private void OnPlaybackFinished(object? sender, EventArgs e)
    {
        // A finish that belongs to a sound already replaced by a newer one is ignored.
        var generation = _playbackGeneration;
        // The generation is captured on the raising thread before posting. If a new sound starts
        // in between (say the generation goes from 4 to 5), the posted check fails and the newer
        // sound's indicator stays on.
        Dispatcher.UIThread.Post(() =>
        {
            if (generation == _playbackGeneration)
                ClearPlayingIndicator();
        });
    }

    private void OnDeviceConnected(object? sender, DeviceConnectedEventArgs e) =>
        Dispatcher.UIThread.Post(() => LoadDevice(e.Device));

    private void OnDeviceDisconnected(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        // The device is forgotten before the state is cleared, so later tree refreshes return
        // early.
        _connectedDevice = null;
        ClearDeviceState();
    });

    // Another page changed the unit; without unsaved edits here its playlist is read again too.
    private void OnDeviceContentChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        // With unsaved edits, a full LoadDevice would replace the edited playlist, so only the
        // unit's folders and usage are re-read.
        if (_connectedDevice is { } device && !IsDirty)
            LoadDevice(device);
        else
            RefreshDeviceTree();
    });

    /// <summary>
    /// Takes a newly connected unit: puts back the computer's copy of its playlist when the unit
    /// has none, loads the playlist and reads the unit's folder tree.
    /// </summary>
    private void LoadDevice(ConnectedDevice device)
    {
        _connectedDevice = device;
        IsDeviceConnected = true;
        var restored = false;
        try
        {
            // Restoring runs before loading, so when a stashed copy is put back, Load reads that
            // copy. If either call throws, restored keeps the value it had, and the tree below is
            // built from no nodes.
            restored = _playlists.TryRestoreFromLocalStash(device);
            _loadedPlaylist = _playlists.Load(device);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Menu Builder: couldn't read the playlist", ex);
            _loadedPlaylist = null;
            PlaylistError = "Couldn't read the playlist on your unit: " + ex.Message;
            HasPlaylistError = true;
        }

        // The tree is rebuilt even after a failed read, so a previous unit's playlist never stays
        // on screen.
        RebuildPlaylistTree(_loadedPlaylist?.RootNodes ?? Array.Empty<PlaylistNode>());
        // A freshly loaded playlist matches the unit, so it starts clean.
        IsDirty = false;
        RestoredFromStashMessage = restored
            ? "Your unit had no playlist, so the copy kept on this computer was put back."
            : null;
        HasRestoredFromStashMessage = restored;
        RefreshDeviceTree();
        NotifyWorkBlockedChanged();
    }

    /// <summary>Re-reads the unit's folder tree, usage and free space.</summary>
    [RelayCommand]
    private void RefreshDeviceTree()
    {
        // The field is read into a local once, so the whole refresh works on one device even if
        // the field changes.
        var device = _connectedDevice;
        if (device is null)
            return;

        try
        {
            // The cached sound list is dropped first, so the tree and usage scan below see the
            // unit's current files.
            device.InvalidateSoundListCache();
            var tree = device.BuildTree();
            DeviceTree.Clear();
            foreach (var node in tree)
                DeviceTree.Add(new DeviceTreeNodeViewModel(node));
            var usage = device.ScanUsage();
            FilesUsed = usage.FileCount;
            CategoriesUsed = usage.PrimaryCategoryCount;
            HasNoSoundsOnDevice = usage.FileCount == 0;
            FreeSpaceText = ByteSizeFormatter.Format(usage.FreeBytes) + " free";
            // Percentage of space in use. For example, 1,000 total and 250 free bytes give 100 ×
            // 750 / 1000 = 75. A zero total gives 0 instead of dividing by zero.
            FreeSpaceUsedPercent = usage.TotalBytes > 0 ? 100d * (usage.TotalBytes - usage.FreeBytes) / usage.TotalBytes : 0d;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Menu Builder: couldn't read the unit's folders", ex);
        }

        // These steps run even when reading failed. The checked count always restarts at zero
        // after a refresh.
        CheckedFileCount = 0;
        RefreshPlaylistSummary();
        CheckSoundLimit(device);
    }

    /// <summary>Reports when the unit holds more sounds than its model can use.</summary>
    private void CheckSoundLimit(ConnectedDevice device)
    {
        var max = device.Profile.CapacityLimits.MaxFiles;
        var count = device.EnumerateSoundFiles().Count();
        // Reaching exactly the limit is allowed; only a count above it sets the error. This method
        // never clears an error that is already set.
        if (count <= max)
            return;
        PlaylistError = $"Your unit holds {count:N0} sounds, more than the {max:N0} your {device.Profile.DisplayName} can use. Delete some sounds from the unit.";
        HasPlaylistError = true;
    }

    private void NotifyWorkBlockedChanged() => OnPropertyChanged(nameof(IsWorkBlocked));

    private void NotifyImportStateChanged() => OnPropertyChanged(nameof(IsWorkBlocked));

    [RelayCommand]
    private void ToggleDeviceFileChecked(DeviceTreeNodeViewModel node)
    {
        // After each toggle the count is rebuilt from the whole tree, not adjusted by one, so it
        // always matches what is checked.
        node.IsChecked = !node.IsChecked;
        var checkedNodes = new List<DeviceTreeNodeViewModel>();
        CollectCheckedNodes(DeviceTree, checkedNodes);
        CheckedFileCount = checkedNodes.Count;
    }

    /// <summary>Checked rows of the unit's tree; a checked folder stands for everything in it.</summary>
    private static void CollectCheckedNodes(IEnumerable<DeviceTreeNodeViewModel> nodes, List<DeviceTreeNodeViewModel> into)
    {
        foreach (var node in nodes)
        {
            // A checked row's children are not visited. A checked folder holding ten files
            // therefore adds one entry, and CheckedFileCount counts it as 1.
            if (node.IsChecked)
                into.Add(node);
            else
                CollectCheckedNodes(node.Children, into);
        }
    }

    [RelayCommand]
    private void ToggleDeviceFilePlayback(DeviceTreeNodeViewModel node) => _ = PlayDeviceNodeAsync(node);

    [RelayCommand]
    private void ToggleSourceFilePlayback(SoundFileItem item) => _ = PlaySoundFileAsync(item);

    [RelayCommand]
    private void OpenSourceFolder(SoundFileItem folder)
    {
        CurrentSourcePath = folder.FullPath;
        LoadSourceFolder();
    }

    public void SetSelectedSourceFiles(IReadOnlyList<SoundFileItem> items)
    {
        _selectedSoundFiles.Clear();
        // The ".." navigation row is a folder entry, never a sound, so it is filtered out of the
        // selection.
        _selectedSoundFiles.AddRange(items.Where(item => item.FileName != ".."));
    }

    /// <summary>
    /// Lists the current source folder. With search text, the matching sound files of the whole
    /// folder tree are listed instead of the folder's own rows.
    /// </summary>
    private void LoadSourceFolder()
    {
        SourceFiles.Clear();
        _selectedSoundFiles.Clear();
        SourceFolderError = null;
        HasSourceFolderError = false;
        // The current subfolder wins; the root folder is the fallback. A missing or empty path
        // leaves the list empty and shows no error.
        var folder = CurrentSourcePath ?? SourceFolderPath;
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return;

        try
        {
            // Whitespace-only search text counts as no search, so the normal folder view is shown.
            var search = SourceSearchText?.Trim() ?? string.Empty;
            if (search.Length == 0)
            {
                var parent = Path.GetDirectoryName(folder);
                // The ".." row appears only below the root. Both paths are made full and compared
                // ordinally, so being at the root itself, or at a drive root with no parent, shows
                // none.
                if (SourceFolderPath is not null && parent is not null
                    && !string.Equals(Path.GetFullPath(folder), Path.GetFullPath(SourceFolderPath), StringComparison.Ordinal))
                    SourceFiles.Add(new SoundFileItem { FileName = "..", FullPath = parent, IsFolder = true });
                foreach (var directory in Directory.EnumerateDirectories(folder).Order(StringComparer.OrdinalIgnoreCase))
                    SourceFiles.Add(new SoundFileItem { FileName = Path.GetFileName(directory), FullPath = directory, IsFolder = true });
            }

            // Without search, only this folder's own files are listed. With search, every
            // subfolder is walked and file names are matched case-insensitively. For example,
            // "kick" matches "Big_KICK.wav" two levels down, and folders are then not listed.
            var files = search.Length == 0
                ? Directory.EnumerateFiles(folder)
                : Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                    .Where(file => Path.GetFileName(file).Contains(search, StringComparison.OrdinalIgnoreCase));
            // Files are judged against the connected unit's audio spec, or the firmware default
            // when no unit is connected.
            var spec = _connectedDevice?.Profile.AudioSpec ?? DeviceAudioSpec.FromFirmware;
            foreach (var file in files
                         .Where(file => SoundExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                         .OrderBy(file => Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
            {
                var info = new FileInfo(file);
                SourceFiles.Add(new SoundFileItem
                {
                    FileName = info.Name,
                    FullPath = file,
                    SizeText = ByteSizeFormatter.Format(info.Length),
                    ModifiedText = info.LastWriteTime.ToString("g"),
                    NeedsConversion = WaveAnalyzer.IsWideStereo(file) || WaveAnalyzer.ExceedsStereoRateLimit(file, spec)
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Rows added before the failure stay listed, with the error shown alongside them.
            SourceFolderError = $"Couldn't read \"{folder}\": {ex.Message}";
            HasSourceFolderError = true;
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so handlers are detached only once.
        if (_disposed)
            return;
        _disposed = true;
        // Detaching keeps the long-lived services from calling into this view model after
        // disposal.
        _deviceDetection.DeviceConnected -= OnDeviceConnected;
        _deviceDetection.DeviceDisconnected -= OnDeviceDisconnected;
        _deviceDetection.DeviceContentChanged -= OnDeviceContentChanged;
        _workGate.Changed -= OnWorkGateChanged;
        _audioPreview.PlaybackFinished -= OnPlaybackFinished;
        _autoSaveTimer?.Stop();
        // Stops any preview still playing, so the sound does not continue after the view model is
        // disposed.
        _audioPreview.Stop();
    }

    private sealed class ProgressCounter
    {
        public int Total;
        public int Processed;
    }
}
