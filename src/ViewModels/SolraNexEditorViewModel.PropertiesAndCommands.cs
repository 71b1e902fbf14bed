/*
 * Holds the script editor view model's observable state and its bindable commands. Change hooks
 * run when saving, the selected file, the selected command, file presence, the guide, the remote
 * view, preview or device connection change. They re-query command availability or refresh the
 * remote view, so buttons enable and disable as that state moves. Each command is built on first
 * read and cached in its backing field, pairing an action with a can-execute check. Several
 * commands share one check, so they switch on and off together.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using System;

namespace SelsaRa.App.ViewModels;

/// <summary>
/// ViewModel for the SolraNex script editor.
/// Manages the command list, add-command forms and preview,
/// and script file management (new/rename/delete/import/export).
/// </summary>
public sealed partial class SolraNexEditorViewModel : ViewModelBase, IDisposable
{
    // -------------------------------------------------------------------------
    // Preview property
    // -------------------------------------------------------------------------

    [ObservableProperty] private string? _previewError;
    [ObservableProperty] private bool _hasPreviewError;
    [ObservableProperty] private ScriptCommand? _previewCommand;
    [ObservableProperty] private string? _unresolvedSoundFilesWarning;
    [ObservableProperty] private bool _hasUnresolvedSoundFilesWarning;
    [ObservableProperty] private string _motionName;
    [ObservableProperty] private string _bottomSpeakerName;

    // -------------------------------------------------------------------------
    // Recording Properties
    // -------------------------------------------------------------------------
    [ObservableProperty] private bool _isRecording;
    /// <summary>
    /// Setting this also raises a change notice for ShowGuideOverlay, whose value is derived and
    /// has no field of its own here, so the overlay binding updates when review starts or ends.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowGuideOverlay))] private bool _isReviewingRecording;
    [ObservableProperty] private string _recordingSummary;

    /// <summary>
    /// Runs after IsSaving changes. The file-list refresh and new-script commands are re-queried by
    /// name, then the shared refresh runs, so bound buttons re-read their availability as soon as
    /// saving starts or ends.
    /// </summary>
    partial void OnIsSavingChanged(bool value)
    {
        RefreshFileListCommand.NotifyCanExecuteChanged();
        NewScriptCommand.NotifyCanExecuteChanged();
        NotifyCommandStatesChanged();
    }

    /// <summary>
    /// The order matters: the file is loaded from disk first so that the remote view, the sound
    /// check and the stereo marking all see the newly selected script's content.
    /// </summary>
    partial void OnSelectedFileNameChanged(string? value)
    {
        LoadScriptFileFromDisk();
        Remote.OnScriptChanged();
        // Both checks are started without being awaited so a file switch does not block the UI;
        // their results arrive later and must not assume the selection is unchanged.
        _ = CheckOpenedScriptSoundsAsync();
        _ = MarkStereoSoundsAsync();
    }
    /// <summary>
    /// A different selected list item can change which edit actions apply, so command availability
    /// is re-evaluated on every selection change, including a change to null.
    /// </summary>
    partial void OnSelectedCommandChanged(ScriptCommand? value) => NotifyCommandStatesChanged();

    /// <summary>
    /// Runs when the file-present flag flips; Save is re-queried directly, then the shared refresh
    /// runs for the remaining commands.
    /// </summary>
    partial void OnHasScriptFileChanged(bool value)
    {
        SaveScriptCommand.NotifyCanExecuteChanged();
        NotifyCommandStatesChanged();
    }
    /// <summary>
    /// The toggle hint text is derived from the guide's state and has no field of its own, so its change
    /// notice is raised by hand.
    /// </summary>
    partial void OnShowGuideChanged(bool value) => OnPropertyChanged(nameof(ScriptListToggleHint));
    /// <summary>
    /// Showing or hiding the remote view refreshes the remote guide so its content matches the new
    /// visibility.
    /// </summary>
    partial void OnRemoteViewVisibleChanged(bool value) => Remote.RefreshGuide();
    /// <summary>
    /// Starting or stopping a preview and connecting or disconnecting the device both re-run the
    /// shared command-state refresh, so buttons that depend on these flags follow them without a
    /// manual refresh.
    /// </summary>
    partial void OnIsPreviewRunningChanged(bool value) => NotifyCommandStatesChanged();
    partial void OnIsDeviceConnectedChanged(bool value) => NotifyCommandStatesChanged();

    // -------------------------------------------------------------------------
    // Commands
    // -------------------------------------------------------------------------

    private RelayCommand? _toggleDeviceCommandsExpandedCommand;
    /// <summary>
    /// Each command below is created on first read and stored in its field, so bindings and
    /// NotifyCanExecuteChanged calls always reach the same instance. A RelayCommand built without a
    /// check, like this one, is always enabled.
    /// </summary>
    public IRelayCommand ToggleDeviceCommandsExpandedCommand => _toggleDeviceCommandsExpandedCommand ??= new RelayCommand(ToggleDeviceCommandsExpanded);

    private RelayCommand? _toggleScriptTextCommand;
    public IRelayCommand ToggleScriptTextCommand => _toggleScriptTextCommand ??= new RelayCommand(ToggleScriptText);

    private RelayCommand? _toggleScriptListCommand;
    public IRelayCommand ToggleScriptListCommand => _toggleScriptListCommand ??= new RelayCommand(ToggleScriptList);

    private RelayCommand? _toggleGuideCommand;
    public IRelayCommand ToggleGuideCommand => _toggleGuideCommand ??= new RelayCommand(ToggleGuide);

    private RelayCommand? _toggleRemoteViewCommand;
    public IRelayCommand ToggleRemoteViewCommand => _toggleRemoteViewCommand ??= new RelayCommand(ToggleRemoteView);

    private AsyncRelayCommand? _analyzeScriptCommand;
    /// <summary>
    /// By the toolkit's default, an AsyncRelayCommand reports itself unavailable while its task is
    /// still running, so a second analysis cannot start until the first finishes. CanAnalyzeScript
    /// adds its own condition on top of that.
    /// </summary>
    public IAsyncRelayCommand AnalyzeScriptCommand => _analyzeScriptCommand ??= new AsyncRelayCommand(AnalyzeAsync, CanAnalyzeScript);

    private RelayCommand<string>? _selectChannelCommand;
    /// <summary>
    /// The channel value comes from the binding's command parameter and is handed to SelectChannel
    /// as a string.
    /// </summary>
    public IRelayCommand<string> SelectChannelCommand => _selectChannelCommand ??= new RelayCommand<string>(SelectChannel);

    private RelayCommand? _dismissUnresolvedSoundFilesWarningCommand;
    public IRelayCommand DismissUnresolvedSoundFilesWarningCommand => _dismissUnresolvedSoundFilesWarningCommand ??= new RelayCommand(DismissUnresolvedSoundFilesWarning);

    private RelayCommand? _refreshFileListCommand;
    /// <summary>
    /// The file list cannot be refreshed while busy; see OnIsSavingChanged for where this check is
    /// re-run.
    /// </summary>
    public IRelayCommand RefreshFileListCommand => _refreshFileListCommand ??= new RelayCommand(RefreshFileList, CanRefreshFileList);

    private AsyncRelayCommand? _newScriptCommand;
    /// <summary>
    /// Its check is re-run from OnIsSavingChanged whenever the saving flag flips, in addition to
    /// the shared command-state refresh.
    /// </summary>
    public IAsyncRelayCommand NewScriptCommand => _newScriptCommand ??= new AsyncRelayCommand(NewScriptAsync, CanNewScript);

    private AsyncRelayCommand? _renameScriptCommand;
    public IAsyncRelayCommand RenameScriptCommand => _renameScriptCommand ??= new AsyncRelayCommand(RenameScriptAsync, CanRenameScript);

    private AsyncRelayCommand? _importBundleCommand;
    public IAsyncRelayCommand ImportBundleCommand => _importBundleCommand ??= new AsyncRelayCommand(ImportBundleAsync, CanImportBundle);

    private AsyncRelayCommand? _exportBundleCommand;
    public IAsyncRelayCommand ExportBundleCommand => _exportBundleCommand ??= new AsyncRelayCommand(ExportBundleAsync, CanExportBundle);

    private AsyncRelayCommand? _deleteScriptCommand;
    /// <summary>
    /// Unlike the edit command below, delete takes no command parameter, so the binding passes
    /// nothing and the action decides what to remove.
    /// </summary>
    public IAsyncRelayCommand DeleteScriptCommand => _deleteScriptCommand ??= new AsyncRelayCommand(DeleteSelectedCoreAsync, CanDeleteScript);

    private AsyncRelayCommand<ScriptCommand>? _editCommandCommand;
    /// <summary>
    /// The list item to edit arrives as the command parameter and is passed both to CanEditCommand
    /// and to EditSelectedCoreAsync, so availability is decided per item and may differ between
    /// rows.
    /// </summary>
    public IAsyncRelayCommand<ScriptCommand> EditCommandCommand => _editCommandCommand ??= new AsyncRelayCommand<ScriptCommand>(EditSelectedCoreAsync, CanEditCommand);

    private AsyncRelayCommand? _addSelectSoundCommand;
    public IAsyncRelayCommand AddSelectSoundCommand => _addSelectSoundCommand ??= new AsyncRelayCommand(AddSoundAsync, CanAddSelectSound);

    private RelayCommand? _addPlayCommand;
    public IRelayCommand AddPlayCommand => _addPlayCommand ??= new RelayCommand(AddPlay, CanAddPlay);

    private RelayCommand? _addStopCommand;
    public IRelayCommand AddStopCommand => _addStopCommand ??= new RelayCommand(AddStop, CanAddStop);

    private RelayCommand? _addPauseCommand;
    public IRelayCommand AddPauseCommand => _addPauseCommand ??= new RelayCommand(AddPause, CanAddPause);

    private RelayCommand? _addResumeCommand;
    /// <summary>
    /// Resume shares CanEditScript with the fade command rather than having a check of its own, so
    /// both enable and disable together.
    /// </summary>
    public IRelayCommand AddResumeCommand => _addResumeCommand ??= new RelayCommand(ResumeChannel, CanEditScript);

    private RelayCommand? _addEndCommand;
    public IRelayCommand AddEndCommand => _addEndCommand ??= new RelayCommand(EndScript, CanAddEnd);

    private AsyncRelayCommand? _addWaitCommand;
    public IAsyncRelayCommand AddWaitCommand => _addWaitCommand ??= new AsyncRelayCommand(AddWaitAsync, CanAddWait);

    private AsyncRelayCommand? _addFadeCommand;
    public IAsyncRelayCommand AddFadeCommand => _addFadeCommand ??= new AsyncRelayCommand(AddFadeAsync, CanEditScript);

    private AsyncRelayCommand? _addVolumeCommand;
    public IAsyncRelayCommand AddVolumeCommand => _addVolumeCommand ??= new AsyncRelayCommand(AddVolumeAsync, CanAddVolume);

    private AsyncRelayCommand? _addLoopCommand;
    public IAsyncRelayCommand AddLoopCommand => _addLoopCommand ??= new AsyncRelayCommand(AddLoopAsync, CanAddLoop);

    private AsyncRelayCommand? _addMonoStereoModeCommand;
    /// <summary>
    /// This command and the device-setting commands that follow, down to the audio limiter, use
    /// only HasActiveScript as their check. They all enable and disable together as that check
    /// reports.
    /// </summary>
    public IAsyncRelayCommand AddMonoStereoModeCommand => _addMonoStereoModeCommand ??= new AsyncRelayCommand(SetAudioMode, HasActiveScript);

    private AsyncRelayCommand? _addAdvX360SpeedCommand;
    public IAsyncRelayCommand AddAdvX360SpeedCommand => _addAdvX360SpeedCommand ??= new AsyncRelayCommand(SetMotionSpeed, HasActiveScript);

    private AsyncRelayCommand? _addAdvX360OnOffCommand;
    public IAsyncRelayCommand AddAdvX360OnOffCommand => _addAdvX360OnOffCommand ??= new AsyncRelayCommand(SetMotionOnOff, HasActiveScript);

    private AsyncRelayCommand? _addVolOverrideCommand;
    public IAsyncRelayCommand AddVolOverrideCommand => _addVolOverrideCommand ??= new AsyncRelayCommand(SetVolumeOverride, HasActiveScript);

    private AsyncRelayCommand? _addSpkrBottomOnOffCommand;
    public IAsyncRelayCommand AddSpkrBottomOnOffCommand => _addSpkrBottomOnOffCommand ??= new AsyncRelayCommand(SetBottomSpeaker, HasActiveScript);

    private AsyncRelayCommand? _addExtJackOnOffCommand;
    public IAsyncRelayCommand AddExtJackOnOffCommand => _addExtJackOnOffCommand ??= new AsyncRelayCommand(SetExternalJack, HasActiveScript);

    private AsyncRelayCommand? _addAuxModeCommand;
    public IAsyncRelayCommand AddAuxModeCommand => _addAuxModeCommand ??= new AsyncRelayCommand(SetAuxMode, HasActiveScript);

    private AsyncRelayCommand? _addAuxPressCommand;
    public IAsyncRelayCommand AddAuxPressCommand => _addAuxPressCommand ??= new AsyncRelayCommand(PressAux, HasActiveScript);

    private AsyncRelayCommand? _addDecoy1OnOffCommand;
    public IAsyncRelayCommand AddDecoy1OnOffCommand => _addDecoy1OnOffCommand ??= new AsyncRelayCommand(SetDecoy1OnOff, HasActiveScript);

    private AsyncRelayCommand? _addDecoy2OnOffCommand;
    public IAsyncRelayCommand AddDecoy2OnOffCommand => _addDecoy2OnOffCommand ??= new AsyncRelayCommand(SetDecoy2OnOff, HasActiveScript);

    private AsyncRelayCommand? _addAudioLimOnOffCommand;
    public IAsyncRelayCommand AddAudioLimOnOffCommand => _addAudioLimOnOffCommand ??= new AsyncRelayCommand(SetAudioLimiter, HasActiveScript);

    private AsyncRelayCommand? _addDecoy1LedEnableCommand;
    /// <summary>
    /// The four decoy LED and speed commands share one can-execute check, so changing
    /// CanUseDecoyLedAndSpeed affects all four together.
    /// </summary>
    public IAsyncRelayCommand AddDecoy1LedEnableCommand => _addDecoy1LedEnableCommand ??= new AsyncRelayCommand(SetDecoy1Light, CanUseDecoyLedAndSpeed);

    private AsyncRelayCommand? _addDecoy2LedEnableCommand;
    public IAsyncRelayCommand AddDecoy2LedEnableCommand => _addDecoy2LedEnableCommand ??= new AsyncRelayCommand(SetDecoy2Light, CanUseDecoyLedAndSpeed);

    private AsyncRelayCommand? _addDecoy1SpeedCommand;
    public IAsyncRelayCommand AddDecoy1SpeedCommand => _addDecoy1SpeedCommand ??= new AsyncRelayCommand(SetDecoy1Speed, CanUseDecoyLedAndSpeed);

    private AsyncRelayCommand? _addDecoy2SpeedCommand;
    public IAsyncRelayCommand AddDecoy2SpeedCommand => _addDecoy2SpeedCommand ??= new AsyncRelayCommand(SetDecoy2Speed, CanUseDecoyLedAndSpeed);
}
