using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

/// <summary>The editor's services, state and the members the other pieces share.</summary>
public sealed partial class SolraNexEditorViewModel
{
    private readonly ISolraNexAudioPlayer _audioEngine;
    private readonly IInputDialogService _dialogService;
    private readonly IFolderPickerService _fileDialogService;
    private readonly IDeviceWorkGate _operationGate;
    private readonly IDeviceDetectionService _detection;
    private readonly ISoundDurationService _soundDurations;
    private readonly DispatcherTimer _recordingTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly List<string> _headsUpLines = new();
    private ConnectedDevice? _connectedDevice;
    private CancellationTokenSource? _previewCancellation;
    private Stopwatch? _recordingStopwatch;
    private List<ScriptCommand> _stepsAfterRecording = [];
    private bool _scriptListDismissed;

    public SolraNexEditorViewModel(ISolraNexAudioPlayer audioPlayer, IInputDialogService dialogService, IFolderPickerService folderPicker,
        IDeviceWorkGate workGate, IDeviceDetectionService detection, ISoundDurationService soundDurations, IPlaylistService playlists, ISettingsService settings)
    {
        _audioEngine = audioPlayer;
        _dialogService = dialogService;
        _fileDialogService = folderPicker;
        _operationGate = workGate;
        _detection = detection;
        _soundDurations = soundDurations;
        MotionName = ScriptCommandCatalog.MotionName;
        BottomSpeakerName = ScriptCommandCatalog.BottomSpeakerName;
        RecordingSummary = string.Empty;
        SelectedChannel = "S1";
        RemoveAllCommandsCommand = new AsyncRelayCommand(RemoveAllStepsAsync, CanRemoveAll);
        SaveScriptCommand = new AsyncRelayCommand(SaveAsync, CanSaveScript);
        StartRecordingCommand = new RelayCommand(StartRecording, () => HasActiveScript() && !IsRecording);
        EndRecordingCommand = new RelayCommand(EndRecording, () => IsRecording);
        Remote = new RemoteRecorderViewModel(this, playlists, settings);
        Commands.CollectionChanged += Commands_CollectionChanged;
        _recordingTimer.Tick += RecordingTimer_Tick;
        detection.DeviceConnected += OnDeviceConnected;
        detection.DeviceDisconnected += (_, _) => Dispatcher.UIThread.Post(() => { SetDevice(null); ResetEditorState(); });
        detection.DeviceContentChanged += OnSoundsInvalidated;
        if (detection.CurrentDevice is { } device)
        {
            SetDevice(device);
        }
    }

    public ObservableCollection<ScriptCommand> Commands { get; } = new();

    public ObservableCollection<string> SoundFiles { get; } = new();

    [ObservableProperty] private ScriptCommand? _selectedCommand;
    [ObservableProperty] private bool _hasScriptFile;
    [ObservableProperty] private bool _remoteViewVisible;
    [ObservableProperty] private bool _isDeviceCommandsExpanded;
    [ObservableProperty] private string? _editError;
    [ObservableProperty] private bool _hasEditError;
    [ObservableProperty] private string? _loadError;
    [ObservableProperty] private bool _hasLoadError;
    [ObservableProperty] private bool _hasNoCommands;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _supportsIndividualSpeakers;
    [ObservableProperty] private bool _supportsDecoyLedAndSpeed;

    /// <summary>The script as it is written to the unit, one command per line.</summary>
    public string ScriptText => string.Join(Environment.NewLine, Commands.Select(c => c.RawLine));

    public bool ShowGuideOverlay => ShowGuide && !IsReviewingRecording;

    /// <summary>The script-list overlay shows until it is dismissed, and only with scripts to pick.</summary>
    public bool HasScriptList => !_scriptListDismissed && SolraNexFileNames.Count > 0;

    /// <summary>A script file from the unit is open, so steps can be added and saved.</summary>
    public bool HasActiveScript() => HasScriptFile;

    partial void OnIsPreviewPausedChanged(bool value) => NotifyCommandStatesChanged();
    partial void OnIsRecordingChanged(bool value) => NotifyCommandStatesChanged();
    partial void OnHasNoCommandsChanged(bool value) => NotifyCommandStatesChanged();

    /// <summary>Every command's can-execute rests on the open script, the selection or the preview, so all are asked again.</summary>
    private void NotifyCommandStatesChanged()
    {
        foreach (var property in GetType().GetProperties())
        {
            if (typeof(IRelayCommand).IsAssignableFrom(property.PropertyType))
            {
                (property.GetValue(this) as IRelayCommand)?.NotifyCanExecuteChanged();
            }
        }
        RaisePreviewPropertiesChanged();
    }

    private bool CanStartPreview() => CanSaveScript() && !IsPreviewRunning;
    private bool CanAnalyzeScript() => HasActiveScript() && Commands.Count > 0;
    private bool CanRefreshFileList() => IsDeviceConnected && !IsSaving;
    private bool CanNewScript() => CanRefreshFileList();
    private bool CanRenameScript() => CanRefreshFileList() && SelectedFileName is not null;
    private bool CanDeleteScript() => CanRenameScript();
    private bool CanImportBundle() => CanRefreshFileList();
    private bool CanExportBundle() => CanRenameScript() && HasActiveScript();

    private void ToggleDeviceCommandsExpanded() => IsDeviceCommandsExpanded = !IsDeviceCommandsExpanded;
    private void ToggleScriptText() => ShowScriptText = !ShowScriptText;
    private void ToggleGuide() => ShowGuide = !ShowGuide;
    private void ToggleRemoteView() => RemoteViewVisible = !RemoteViewVisible;
    private void SelectChannel(string? channel) => SelectedChannel = channel;
    private void DismissUnresolvedSoundFilesWarning() => HasUnresolvedSoundFilesWarning = false;
    private void AddPlay() => AddCommand(ScriptCommand.Play(GetTargetChannel()));
    private void AddStop() => AddCommand(ScriptCommand.Stop(GetTargetChannel()));
    private void AddPause() => AddCommand(ScriptCommand.Pause(GetTargetChannel()));

    private async Task AddWaitAsync()
    {
        EditError = null;
        HasEditError = false;
        if (await _dialogService.ShowWaitDialogAsync(null, null) is var (unit, amount))
        {
            AddCommand(ScriptCommand.Wait(unit, amount));
        }
    }

    /// <summary>Reads the unit's script list again; the open script stays selected while it is still there.</summary>
    private void RefreshFileList()
    {
        if (_connectedDevice is { } device)
        {
            LoadFromDevice(device);
        }
    }

    /// <summary>Reads everything from the unit again: its sounds, its remote and its scripts.</summary>
    [RelayCommand(CanExecute = nameof(CanRefreshFileList))]
    private void ReloadDevice()
    {
        _connectedDevice?.InvalidateSoundListCache();
        SetDevice(_connectedDevice);
    }

    private void LoadFromDevice(ConnectedDevice device)
    {
        try
        {
            // The names are merged in place rather than replaced, so the selected name, bound to the
            // script picker, is not cleared and the open script keeps its edits.
            var names = device.EnumerateSolraNexFiles().Select(path => Path.GetFileName(path)).Order(StringComparer.OrdinalIgnoreCase).ToList();
            for (int i = SolraNexFileNames.Count - 1; i >= 0; i--)
            {
                if (!names.Contains(SolraNexFileNames[i])) SolraNexFileNames.RemoveAt(i);
            }
            for (int i = 0; i < names.Count; i++)
            {
                if (i >= SolraNexFileNames.Count || SolraNexFileNames[i] != names[i]) SolraNexFileNames.Insert(i, names[i]);
            }
            LoadError = null;
            HasLoadError = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LoadError = $"Couldn't read the scripts on your unit. ({ex.Message})";
            HasLoadError = true;
        }
        HasNoSolraNexFiles = SolraNexFileNames.Count == 0;
        RaiseHasScriptListChanged();
    }

    private void SetSoundFiles(List<string> sounds)
    {
        SoundFiles.Clear();
        foreach (var sound in sounds)
        {
            SoundFiles.Add(sound);
        }
    }

    /// <summary>Opens the selected script from the unit, replacing the steps shown.</summary>
    internal void LoadScriptFileFromDisk()
    {
        Commands.Clear();
        SelectedCommand = null;
        LoadError = null;
        HasLoadError = false;
        EditError = null;
        HasEditError = false;
        bool opened = false;
        if (_connectedDevice is { } device && SelectedFileName is { } name)
        {
            try
            {
                foreach (var line in File.ReadAllLines(Path.Combine(device.SolraNexPath, name)))
                {
                    if (PhScriptFormat.ParseLine(line) is { } command) Commands.Add(command);
                }
                opened = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LoadError = $"Couldn't open \"{name}\". Check that your unit is still connected. ({ex.Message})";
                HasLoadError = true;
            }
        }
        HasScriptFile = opened;
        HasNoCommands = opened && Commands.Count == 0;
        IsDirty = false;
    }

    /// <summary>Checks the opened script's sounds against the unit, offering to fix moved ones.</summary>
    private Task CheckOpenedScriptSoundsAsync() => CheckSoundFilesAsync();

    /// <summary>Marks the opened script's stereo sounds, which the analysis and step list point out.</summary>
    private async Task MarkStereoSoundsAsync()
    {
        if (_connectedDevice is not { } device) return;
        var commands = Commands.ToList();
        var stereo = new List<ScriptCommand>();
        await Task.Run(() => MeasureSounds(device, commands, new Dictionary<ScriptCommand, TimeSpan>(), stereo));
        foreach (var command in stereo)
        {
            command.IsStereoSound = true;
        }
    }

    /// <summary>Shows the script list overlay again, with the unit's current scripts.</summary>
    private void RestoreScriptList() => RefreshFileList();

    private void RaiseHasScriptListChanged() => OnPropertyChanged(nameof(HasScriptList));

    /// <summary>Hides the script list overlay, e.g. once a script is picked from it.</summary>
    internal void DismissScriptList()
    {
        _scriptListDismissed = true;
        RaiseHasScriptListChanged();
    }

    /// <summary>Drops the warning about missing sounds once the script no longer uses any.</summary>
    private void UpdateUnresolvedSoundFilesWarning()
    {
        if (HasUnresolvedSoundFilesWarning && _connectedDevice is { } device && SolraNexFileResolver.Resolve(Commands, device).UnresolvedFileNames.Count == 0)
        {
            UnresolvedSoundFilesWarning = null;
            HasUnresolvedSoundFilesWarning = false;
        }
    }

    private static TimeSpan? EstimatedDuration(IEnumerable<ScriptCommand> commands)
    {
        var list = commands.ToList();
        return list.Count == 0 ? null : SolraNexTimeline.ScriptDuration(list);
    }

    private static string? SummarizeDuration(TimeSpan? duration) => duration is { } d ? $"Runs about {FormatElapsed(d)}" : null;

    private static string FormatElapsed(TimeSpan elapsed) => elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");

    private void SetError(string message)
    {
        EditError = message;
        HasEditError = true;
    }

    /// <summary>Whether one more step may go into the script; sets the reason when it may not.</summary>
    private bool CanTakeStep()
    {
        if (!HasActiveScript())
        {
            SetError("Pick or create a script first.");
            return false;
        }
        if (Commands.Count >= SolraNexTimeline.MaxSteps)
        {
            SetError($"This script is at the {SolraNexTimeline.MaxSteps:N0}-step limit a unit will run. Remove a step first.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Adds a step after the selected one (at the end when nothing is selected, or while recording)
    /// and selects it. False, with EditError set, when the step can't be added.
    /// </summary>
    internal bool AddCommand(ScriptCommand command)
    {
        if (!CanTakeStep()) return false;
        int index = IsRecording || SelectedCommand is null ? Commands.Count : Commands.IndexOf(SelectedCommand) + 1;
        Commands.Insert(index, command);
        SelectedCommand = command;
        HasNoCommands = false;
        IsDirty = true;
        if (IsRecording)
        {
            RecordStep(command);
        }
        return true;
    }

    internal bool InsertBefore(ScriptCommand anchor, ScriptCommand command)
    {
        int index = Commands.IndexOf(anchor);
        if (index < 0 || !CanTakeStep()) return false;
        Commands.Insert(index, command);
        HasNoCommands = false;
        IsDirty = true;
        return true;
    }

    /// <summary>Puts <paramref name="replacement"/> where <paramref name="existing"/> was, then selects <paramref name="select"/> (the replacement when null).</summary>
    internal void CommitCommandEditing(ScriptCommand existing, ScriptCommand replacement, ScriptCommand? select)
    {
        int index = Commands.IndexOf(existing);
        if (index < 0) return;
        Commands[index] = replacement;
        SelectedCommand = select ?? replacement;
        IsDirty = true;
    }

    /// <summary>A recorded step is heard on the computer as it is added.</summary>
    internal void RecordStep(ScriptCommand command) => _ = PreviewStepAsync(command);

    /// <summary>Marks a newly chosen sound as stereo or not.</summary>
    internal void RefreshSoundInfo(ScriptCommand selectSound)
    {
        if (_connectedDevice is { } device)
        {
            selectSound.IsStereoSound = IsStereo(device, selectSound);
        }
    }

    private static bool IsStereo(ConnectedDevice device, ScriptCommand selectSound) =>
        selectSound.Value is { } value && device.ResolveScriptPath(value) is { } path && File.Exists(path)
        && Wav.AnalyzeForDevice(path, device.Profile.AudioSpec)?.Channels == 2;

    /// <summary>Reads the length of every chosen sound and notes the stereo ones.</summary>
    private void MeasureSounds(ConnectedDevice device, List<ScriptCommand> commands, Dictionary<ScriptCommand, TimeSpan> soundLengths, List<ScriptCommand> stereoSounds)
    {
        foreach (var command in commands.Where(c => c.Keyword == "SELECT_SOUND" && c.Value is not null))
        {
            if (ReadSoundLength(device, command.Value!) is { } length) soundLengths[command] = length;
            if (IsStereo(device, command)) stereoSounds.Add(command);
        }
    }

    private TimeSpan? ReadSoundLength(ConnectedDevice device, string scriptPath) =>
        device.ResolveScriptPath(scriptPath) is { } path && File.Exists(path) ? _soundDurations.GetDuration(path) : null;

    /// <summary>Whether the edit flow knows how to change this step.</summary>
    private static bool IsEditableStep(ScriptCommand? command) => command is not null
        && (command.Keyword is "WAIT_SECONDS" or "WAIT_MINUTES" or "WAIT_HOURS" or "VOLUME" or "PITCH" or "AGL_THRESHOLD" or "LOOP" or "SELECT_SOUND"
            || ScriptCommandCatalog.TryGetChoice(command.Keyword, out _, out _));

    /// <summary>The channel shown to the user: "Sound 1" for S1, "Sound 2" for S2.</summary>
    private static string DescribeChannel(string? channel) => channel?.ToUpperInvariant() switch
    {
        "S1" => "Sound 1",
        "S2" => "Sound 2",
        _ => string.IsNullOrEmpty(channel) ? "The sound" : channel,
    };

    /// <summary>Where <paramref name="channel"/> stands at the selected step (the last step when none is selected).</summary>
    private ChannelAtPoint GetChannelAtPoint(string? channel)
    {
        bool hasSound = false, playing = false, paused = false;
        int last = SelectedCommand is null ? Commands.Count - 1 : Commands.IndexOf(SelectedCommand);
        for (int i = 0; i <= last && i < Commands.Count; i++)
        {
            var command = Commands[i];
            if (channel is null || !SameIdentifier(command, channel)) continue;
            switch (command.Keyword)
            {
                case "SELECT_SOUND": hasSound = true; playing = paused = false; break;
                case "PLAY": playing = hasSound; paused = false; break;
                case "STOP": playing = paused = false; break;
                case "PAUSE": paused = playing; break;
                case "RESUME": paused = false; break;
            }
        }
        return new ChannelAtPoint(hasSound, playing, paused);
    }

    /// <summary>Highlights the step the preview is playing; null clears it.</summary>
    private void SetPreviewedCommand(ScriptCommand? command)
    {
        if (PreviewCommand is { } previous) previous.IsPreviewCurrent = false;
        PreviewCommand = command;
        if (command is not null) command.IsPreviewCurrent = true;
    }

    /// <summary>The body a LOOP replays starts after the previous LOOP, or at the top.</summary>
    private static int FindLoopStart(List<ScriptCommand> commands, int loopIndex)
    {
        for (int i = loopIndex - 1; i >= 0; i--)
        {
            if (commands[i].Keyword == "LOOP") return i + 1;
        }
        return 0;
    }

    private Task PollAsync(CancellationToken token) => WaitWhilePausedAsync(token);

    private static void WriteScriptFile(string path, List<ScriptCommand> commands) =>
        DeviceFlush.WriteAllText(path, PhScriptFormat.Write(commands));

    private static string BundleSummary(ProHuntBundle.ImportPlan plan) =>
        $"\"{Path.GetFileNameWithoutExtension(plan.ScriptFileName)}\" uses {plan.Sounds.Count} sound{(plan.Sounds.Count == 1 ? "" : "s")}; " +
        $"{plan.AddedCount} {(plan.AddedCount == 1 ? "is" : "are")} new to your unit ({ByteSizeFormatter.Format(plan.NewBytes)}) and go{(plan.AddedCount == 1 ? "es" : "")} under \"{plan.CategoryName}\".";

    /// <summary>
    /// Recording goes after the selected step (after the last when none is): the steps below it are set
    /// aside while the remote appends, and put back after the recorded ones when recording ends.
    /// </summary>
    private void StartRecording()
    {
        int split = SelectedCommand is null ? Commands.Count : Commands.IndexOf(SelectedCommand) + 1;
        _stepsAfterRecording = Commands.Skip(split).ToList();
        while (Commands.Count > split) Commands.RemoveAt(split);
        _recordingStopwatch = Stopwatch.StartNew();
        RecordingElapsedText = FormatElapsed(TimeSpan.Zero);
        _recordingTimer.Start();
        IsRecording = true;
    }

    private void EndRecording()
    {
        _recordingTimer.Stop();
        RecordingSummary = $"Recorded for {FormatElapsed(_recordingStopwatch?.Elapsed ?? TimeSpan.Zero)}.";
        _recordingStopwatch = null;
        foreach (var step in _stepsAfterRecording) Commands.Add(step);
        _stepsAfterRecording = [];
        IsRecording = false;
    }

    /// <summary>Rolls a random plan for a stand from the recipes shipped with the program and shows it (Ctrl+F10).</summary>
    public Task RollTheDiceAsync() =>
        _dialogService.ShowAlertAsync("Dice Roll", RemoteScriptRoll.Roll(RemoteScriptRoll.LoadSeasons(), new RollKnobs(), _connectedDevice).ToText());

    public void Dispose()
    {
        _previewCancellation?.Cancel();
        _recordingTimer.Stop();
        Remote.Dispose();
    }
}
