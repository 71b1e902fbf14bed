/*
 * Backs the Settings page. The constructor copies the stored values into the backing fields, and
 * the generated change hooks write each later change back and save straight away. Choosing a
 * loadout folder saves the path, raises the change notification for the destination read from the
 * backup view model, and asks that view model to reload its loadouts. The diagnostics commands
 * report their outcome in StatusText. The Remote Check compares the unit's sound list with the
 * remote's on a background thread and offers the report for copying.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

/// <summary>
/// The Settings page: UI scale, where loadouts are kept, keeping original file names when copying
/// from an older unit, the diagnostics tools, and the Remote Check while it is switched on (Ctrl+F11).
/// Each setting is saved as soon as it changes.
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settings;
    private readonly IDiagnosticsService _diagnostics;
    private readonly IFolderPickerService _picker;
    private readonly IInputDialogService _dialogs;
    private readonly IDeviceDetectionService _deviceDetection;
    /// <summary>
    /// BackupDestination is read from this view model rather than from the settings.
    /// </summary>
    private readonly BackupViewModel _backup;

    public SettingsViewModel(
        ISettingsService settings,
        IDiagnosticsService diagnostics,
        IFolderPickerService picker,
        IInputDialogService dialogs,
        IDeviceDetectionService deviceDetection,
        BackupViewModel backup)
    {
        _settings = settings;
        _diagnostics = diagnostics;
        _picker = picker;
        _dialogs = dialogs;
        _deviceDetection = deviceDetection;
        _backup = backup;
        // The fields are set directly so loading the stored values doesn't save them straight back.
        _uiScale = settings.Current.UiScale;
        _preserveFileNamesOnCopy = settings.Current.PreserveFileNamesOnCopy;
    }

    public IReadOnlyList<double> UiScaleChoices { get; } = [0.8, 0.9, 1.0, 1.1, 1.25, 1.5, 1.75, 2.0];

    [ObservableProperty]
    private double _uiScale;

    [ObservableProperty]
    private bool _preserveFileNamesOnCopy;

    [ObservableProperty]
    private bool _showRemoteCheck;

    [ObservableProperty]
    private string _statusText = "";

    /// <summary>
    /// This is a computed property with no notification of its own, so ChooseBackupFolderAsync
    /// raises its change after saving a new path.
    /// </summary>
    public string BackupDestination => _backup.DestinationRoot;

    /// <summary>
    /// The generated setter calls this hook only when the value actually differs, so picking the
    /// current scale does not save again.
    /// </summary>
    partial void OnUiScaleChanged(double value)
    {
        _settings.Current.UiScale = value;
        _settings.Save();
    }

    partial void OnPreserveFileNamesOnCopyChanged(bool value)
    {
        _settings.Current.PreserveFileNamesOnCopy = value;
        _settings.Save();
    }

    [RelayCommand]
    private async Task ChooseBackupFolderAsync()
    {
        // The current destination is passed as the picker's start. A null result means the picker
        // was dismissed, and nothing changes.
        var folder = await _picker.PickFolderAsync(Wording.Apply("Choose where loadouts are kept"), BackupDestination);
        if (folder is null)
        {
            return;
        }

        _settings.Current.BackupDestinationPath = folder;
        _settings.Save();
        OnPropertyChanged(nameof(BackupDestination));
        // The loadout list is refreshed so it reflects the folder just chosen.
        _backup.RequestLoadoutRefresh();
    }

    [RelayCommand]
    private async Task CopyDiagnosticsAsync()
    {
        StatusText = "Building the diagnostics report…";
        var report = await _diagnostics.BuildReportAsync();
        StatusText = await _diagnostics.CopyTextAsync(report)
            ? "The diagnostics report was copied to the clipboard."
            : "The diagnostics report couldn't be copied to the clipboard.";
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        // A null result means the folder opened. Any other result is shown as the message.
        StatusText = _diagnostics.OpenLogFolder() ?? "The log folder was opened.";
    }

    [RelayCommand]
    private void ClearLogs()
    {
        var result = LogCleaner.Clear();
        // For example, with nothing cleared and one locked file "a.log", this reads "The logs were
        // already clean. In use, try again in a moment: a.log."
        StatusText = (result.Cleared == 0 ? "The logs were already clean." : $"Cleared {result.Cleared} log file(s).")
                     + (result.Locked.Count > 0 ? $" In use, try again in a moment: {string.Join(", ", result.Locked)}." : "");
    }

    /// <summary>Compares the remote's sound list with the unit's and offers the report for the clipboard.</summary>
    [RelayCommand]
    private async Task RemoteCheckAsync()
    {
        var device = _deviceDetection.CurrentDevice;
        var remote = RemoteListCheck.FindRemote();
        // The unit's list is looked up only when a unit is connected.
        var unitList = device is null ? null : RemoteListCheck.FindUnitList(device);
        if (device is null || remote is null || unitList is null)
        {
            // The message names the first thing missing, checked in the order unit, remote, list.
            await _dialogs.ShowAlertAsync("Remote Check",
                device is null ? "Connect your unit first."
                : remote is null ? "Connect your TX2000 remote as a drive, then run the check again."
                : "Your unit has no sound list to compare with yet.");
            return;
        }

        // The comparison runs on the thread pool. It uses the remote's list file, found under the
        // remote drive's root by a fixed name.
        var result = await Task.Run(() => RemoteListCheck.CheckFiles(
            unitList, Path.Combine(remote.RootDirectory.FullName, RemoteListCheck.RemoteListFileName)));
        var (summary, detail) = RemoteListCheck.Describe(result);
        if (await _dialogs.ShowConfirmAsync(summary, detail, "Copy report"))
        {
            await _diagnostics.CopyTextAsync(RemoteListCheck.BuildReport(result, DiagnosticsReport.AppVersion(), DateTime.Now));
        }
    }
}
