/*
 * Holds the SolraNex editor's view state: generated observable properties for import progress,
 * device connection, the script file list, selection, preview and recording, plus computed getters
 * built from them. The computed getters carry no change notification of their own, so bindings see
 * new values only when one is raised for them. ToggleScriptList switches the script list between
 * dismissed and restored.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SelsaRa.App.ViewModels;

public partial class SolraNexEditorViewModel
{
    [ObservableProperty]
    private bool _showExport;

    [ObservableProperty]
    private string? _importStatus;

    [ObservableProperty]
    private int _importPercent;

    [ObservableProperty]
    private bool _isImportProgressIndeterminate;

    [ObservableProperty]
    private bool _isDeviceConnected;

    [ObservableProperty]
    private string _disconnectedMessage = "Connect your radio to edit, duplicate, or delete its SolraNex scripts.";

    [ObservableProperty]
    private bool _hasNoSolraNexFiles;

    public ObservableCollection<string> SolraNexFileNames { get; } = new();

    [ObservableProperty]
    private string? _selectedFileName;

    /// <summary>
    /// The hint follows ShowGuide: with the guide open, the list closes from the guide instead of
    /// by clicking outside.
    /// </summary>
    public string ScriptListToggleHint => ShowGuide ? "Tap in the guide to get back" : "Click outside to dismiss";

    [ObservableProperty]
    private bool _isDirty;

    [ObservableProperty]
    private string? _estimatedDurationText;

    /// <summary>
    /// Recording counts as an active remote view even when the remote view is hidden.
    /// </summary>
    public bool IsRemoteViewActive => RemoteViewVisible || IsRecording;

    [ObservableProperty]
    private bool _isRemoteViewAvailable;

    [ObservableProperty]
    private bool _showGuide;

    [ObservableProperty]
    private bool _showScriptText;

    /// <summary>
    /// True only with a drive present, an open script and at least one step. Rename and Delete
    /// in the script list bind their IsEnabled to this.
    /// </summary>
    public bool HasSelectedScript => IsDeviceConnected && HasActiveScript() && Commands.Count > 0;

    public IAsyncRelayCommand RemoveAllCommandsCommand { get; }

    public IAsyncRelayCommand SaveScriptCommand { get; }

    [ObservableProperty]
    private bool _isPreviewRunning;

    [ObservableProperty]
    private bool _isPreviewPaused;

    public bool HasScriptHeadsUp => _headsUpLines.Count > 0;

    public IRelayCommand StartRecordingCommand { get; }

    /// <summary>
    /// If GetSelectedIndex returns 2 and Commands holds 5 steps, the tip reads "record after step 3
    /// of 5".
    /// </summary>
    public string StartRecordingTip => HasSelectedScript ? $"record after step {GetSelectedIndex() + 1} of {Commands.Count}" : "record a new script";

    public IRelayCommand EndRecordingCommand { get; }

    [ObservableProperty]
    private string? _recordingElapsedText = "nothing saved";

    /// <summary>
    /// The guide sits in the bar only while no device is connected.
    /// </summary>
    public bool ShowGuideInBar => ShowGuide && !IsDeviceConnected;

    public RemoteRecorderViewModel Remote { get; }

    [ObservableProperty]
    private string? _previewStatus;

    public bool ShowStandardEditor => !ShowGuide;

    [ObservableProperty]
    private string? _selectedChannel;

    private void ToggleScriptList()
    {
        // An open list is closed by setting the dismissed flag and raising the change, without
        // touching the file names.
        if (HasScriptList)
        {
            _scriptListDismissed = true;
            RaiseHasScriptListChanged();
            return;
        }

        // With no file names there is nothing to show, so the list stays closed.
        if (SolraNexFileNames.Count == 0)
        {
            return;
        }

        RestoreScriptList();
        // The flag is cleared after RestoreScriptList, and only then is the change raised, so
        // bindings read HasScriptList in its final state.
        _scriptListDismissed = false;
        RaiseHasScriptListChanged();
    }
}
