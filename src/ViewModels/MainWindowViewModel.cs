/*
 * Main window view model that switches the visible page among a fixed set of page view models,
 * reflects the connected unit's state, and runs the eject, radio channel and update-banner flows.
 * Device and wording events can arrive off the UI thread, so their handlers post their work to the
 * Avalonia dispatcher before changing bound properties. Settings scale and library scan progress
 * are copied into this object's own properties from PropertyChanged handlers, so the window can
 * bind to them on any page. Eject and channel changes check, in order, whether a backup or restore
 * is running, any running saves and the shared device work gate before they touch the card. The
 * unsaved-change, busy and alert members are public so the app-close path can use the same checks;
 * Dispose unhooks the events and stops detection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Computed from RadioChannel: channel 7 gives "Set Channel (7)" and null gives the bare label.
    /// It has no setter of its own, so OnRadioChannelChanged raises its change notification.
    /// </summary>
    public string SetChannelButtonText =>
        RadioChannel is { } c ? $"Set Channel ({c})" : "Set Channel";

    private readonly IDeviceDetectionService _deviceDetectionService;
    private readonly IDeviceEjectService _deviceEjectService;
    /// <summary>
    /// Shared gate that card-level work acquires. Eject refuses to run while it is held, and the
    /// channel write takes a lease on it for the length of the write.
    /// </summary>
    private readonly IDeviceWorkGate _workGate;
    private readonly IInputDialogService _inputDialogService;
    private readonly IUpdateCheckService _updateCheckService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// The page view models are kept for the life of the window, and navigation only swaps
    /// CurrentPage among these same instances, so a page keeps its state when the user leaves it
    /// and comes back.
    /// </summary>
    private readonly LibraryViewModel _library;
    private readonly BackupViewModel _backup;
    private readonly CategoriesViewModel _categories;
    private readonly MenuBuilderViewModel _menuBuilder;
    private readonly SolraNexEditorViewModel _solraNexEditor;
    private readonly SoundStoreViewModel _soundStore;
    private readonly FoxDataViewModel _foxData;
    private readonly SettingsViewModel _settings;

    /// <summary>
    /// NavigateTo sets CurrentSection and CurrentPage together. Both start on the menu builder,
    /// matching the page that the constructor assigns.
    /// </summary>
    [ObservableProperty]
    private NavSection _currentSection = NavSection.MenuBuilder;

    [ObservableProperty]
    private ViewModelBase _currentPage;

    [ObservableProperty]
    private bool _isDeviceConnected;

    [ObservableProperty]
    private string _deviceStatusTitle = "No device connected";

    [ObservableProperty]
    private string _deviceStatusSubtitle = "Plug in your BELTELIX X360 or X48";

    [ObservableProperty]
    private DeviceModel? _currentDeviceModel;

    [ObservableProperty]
    private bool _supportsRadioChannel;

    [ObservableProperty]
    private int? _radioChannel;

    /// <summary>
    /// Generated partial hook that runs after RadioChannel changes, so the button label follows
    /// every channel read, reset and write.
    /// </summary>
    partial void OnRadioChannelChanged(int? value) => OnPropertyChanged(nameof(SetChannelButtonText));

    /// <summary>
    /// Mirrors the settings page value. The constructor seeds it, and a PropertyChanged handler on
    /// the settings page keeps it in step.
    /// </summary>
    [ObservableProperty]
    private double _uiScale;

    [ObservableProperty]
    private bool _isEjecting;

    /// <summary>
    /// These four properties copy library state so scan and compatibility progress can be shown
    /// from any page. Only the library handler in the constructor writes them.
    /// </summary>
    [ObservableProperty]
    private bool _isScanningForProblems;

    [ObservableProperty]
    private bool _isCheckingIncompatibleFiles;

    [ObservableProperty]
    private string? _incompatibleFilesStatusText;

    [ObservableProperty]
    private int _incompatibleFilesProgressPercent;

    [ObservableProperty]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    private string _updateMessage = "";

    /// <summary>
    /// Filled only by a check that reports an update. OpenUpdateDownload uses the URL, and
    /// DismissUpdate saves the version.
    /// </summary>
    private string? _updateDownloadUrl;

    private string? _availableVersion;

    /// <summary>
    /// True only when the check returned a URL. Without one, OpenUpdateDownload does nothing.
    /// </summary>
    [ObservableProperty]
    private bool _hasUpdateDownloadUrl;

    public MainWindowViewModel(
        LibraryViewModel libraryViewModel,
        BackupViewModel backupViewModel,
        CategoriesViewModel categoriesViewModel,
        MenuBuilderViewModel menuBuilderViewModel,
        SolraNexEditorViewModel solraNexEditorViewModel,
        SoundStoreViewModel soundStoreViewModel,
        FoxDataViewModel foxDataViewModel,
        SettingsViewModel settingsViewModel,
        IDeviceDetectionService deviceDetectionService,
        IDeviceEjectService deviceEjectService,
        IInputDialogService inputDialogService,
        IUpdateCheckService updateCheckService,
        ISettingsService settingsService,
        IDeviceWorkGate workGate)
    {
        _workGate = workGate;
        _updateCheckService = updateCheckService;
        _settingsService = settingsService;
        _library = libraryViewModel;
        _backup = backupViewModel;
        _categories = categoriesViewModel;
        _menuBuilder = menuBuilderViewModel;
        _solraNexEditor = solraNexEditorViewModel;
        _soundStore = soundStoreViewModel;
        _foxData = foxDataViewModel;
        _settings = settingsViewModel;
        _deviceDetectionService = deviceDetectionService;
        _deviceEjectService = deviceEjectService;
        _inputDialogService = inputDialogService;

        // Unsubscribed in Dispose, together with the two device events.
        Wording.Changed += OnWordingChanged;

        // Assigned through the backing field, so no change notification is raised while the object
        // is still being built.
        _currentPage = _menuBuilder;

        _uiScale = _settings.UiScale;
        _settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsViewModel.UiScale))
            {
                UiScale = _settings.UiScale;
            }
        };
        // Only these four property names are forwarded. Every other library property change is
        // ignored here.
        _library.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(LibraryViewModel.IsScanningForProblems):
                    IsScanningForProblems = _library.IsScanningForProblems;
                    break;
                case nameof(LibraryViewModel.IsCheckingIncompatibleFiles):
                    IsCheckingIncompatibleFiles = _library.IsCheckingIncompatibleFiles;
                    break;
                case nameof(LibraryViewModel.IncompatibleFilesStatusText):
                    IncompatibleFilesStatusText = _library.IncompatibleFilesStatusText;
                    break;
                case nameof(LibraryViewModel.IncompatibleFilesProgressPercent):
                    IncompatibleFilesProgressPercent = _library.IncompatibleFilesProgressPercent;
                    break;
            }
        };
        _deviceDetectionService.DeviceConnected += OnDeviceConnected;
        _deviceDetectionService.DeviceDisconnected += OnDeviceDisconnected;
        // If a unit is already present once Start returns, the check below handles it directly
        // through CurrentDevice instead of waiting for a connect event.
        _deviceDetectionService.Start();

        if (_deviceDetectionService.CurrentDevice is { } existing)
        {
            HandleDeviceConnected(existing);
        }

        // Fire-and-forget. The result arrives later and, if an update exists, fills the banner
        // properties.
        _ = CheckForUpdateAsync();
    }

    /// <summary>
    /// Fills the update banner. Any status other than UpdateAvailable leaves every banner property
    /// unchanged.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        var result = await _updateCheckService.CheckAsync();
        if (result.Status != UpdateCheckStatus.UpdateAvailable)
        {
            return;
        }
        // A user who dismissed this exact version stops being nagged about it; a newer
        // release brings the notification back. The debug fake-update switch skips the
        // dismissal so testers can still see the screen.
        if (!DebugSwitches.FakeUpdate && result.LatestVersion == _settingsService.Current.DismissedUpdateVersion)
        {
            return;
        }

        // Stored before IsUpdateAvailable turns true, so the open and dismiss commands see these
        // values as soon as the banner appears.
        _availableVersion = result.LatestVersion;
        _updateDownloadUrl = result.DownloadUrl;
        HasUpdateDownloadUrl = result.DownloadUrl is not null;
        // With version 2.1 and a publish value, the text reads "Version 2.1 is available
        // (published …)". Without a publish value the parenthesis is dropped.
        UpdateMessage = result.Published is not null
            ? $"Version {result.LatestVersion} is available (published {result.Published})."
            : $"Version {result.LatestVersion} is available.";
        IsUpdateAvailable = true;
    }

    [RelayCommand]
    private void OpenUpdateDownload()
    {
        // Null when the check returned no download URL, which leaves the command with nothing to
        // open.
        if (_updateDownloadUrl is not null)
        {
            _updateCheckService.TryOpenDownloadPage(_updateDownloadUrl);
        }
    }

    [RelayCommand]
    private void DismissUpdate()
    {
        // The banner is hidden even under the fake-update switch; that switch only skips saving
        // the version.
        IsUpdateAvailable = false;
        // Never persist the fake version used by the debug switch.
        if (!DebugSwitches.FakeUpdate)
        {
            // CheckForUpdateAsync compares the next check's LatestVersion with this saved value,
            // so only this exact version stays silent.
            _settingsService.Current.DismissedUpdateVersion = _availableVersion;
            _settingsService.Save();
        }
    }

    [RelayCommand]
    private void NavigateTo(NavSection section)
    {
        // Blocks only these four sections while the backup page is busy. Every other section can
        // still be opened during a backup or restore.
        if (IsBackupOrRestoreInProgress && section is NavSection.MenuBuilder
                or NavSection.Library or NavSection.Categories or NavSection.Backup)
        {
            // The alert task is discarded, so navigation is refused at once without waiting for
            // the dialog to close.
            _ = _inputDialogService.ShowAlertAsync(
                "Operation In Progress",
                _backup.IsRestoring
                    ? "A loadout is being loaded onto your unit. Please wait for it to finish before using this screen."
                    : "A loadout operation is in progress. Please wait for it to finish before using this screen.");
            return;
        }

        CurrentSection = section;
        // An unlisted section shows the library page, while CurrentSection keeps the value that
        // was asked for.
        CurrentPage = section switch
        {
            NavSection.Library => _library,
            NavSection.Categories => _categories,
            NavSection.MenuBuilder => _menuBuilder,
            NavSection.SolraNexEditor => _solraNexEditor,
            NavSection.FoxData => _foxData,
            NavSection.Backup => _backup,
            NavSection.SoundStore => _soundStore,
            NavSection.Settings => _settings,
            _ => _library,
        };

        // These pages reload from the unit each time they are entered, so they show the card's
        // current contents rather than what was loaded on an earlier visit.
        if (section == NavSection.Categories)
        {
            _categories.RefreshDeviceTreeCommand.Execute(null);
        }

        if (section == NavSection.MenuBuilder)
        {
            _menuBuilder.RefreshDeviceTreeCommand.Execute(null);
        }

        if (section == NavSection.SolraNexEditor)
        {
            _solraNexEditor.RefreshFileListCommand.Execute(null);
        }
    }

    [RelayCommand]
    private async Task EjectAsync()
    {
        // Captured once. The eject call uses this instance even if detection reports a change
        // while the prompts are open.
        var device = _deviceDetectionService.CurrentDevice;
        if (device is null)
        {
            return;
        }

        if (IsBackupOrRestoreInProgress)
        {
            await ShowOperationInProgressAlertAsync();
            return;
        }

        // Wait for any save that is still running before the unit is ejected.
        if (IsSavingInProgress)
        {
            // Waits for explicit saves and for a pending auto-save of the menu builder before any
            // further checks.
            await WaitForInProgressSavesAsync();
        }

        // A device won't eject while anything on it holds the card open, so check up front
        // that nothing is working on the device at all, and say what is if something is.
        //
        // This check runs before the unsaved-changes prompt on purpose, so that when it
        // does stop an eject the unsaved changes are still sitting there untouched, and
        // eject can simply be retried once whatever is working on the device has finished.
        if (_workGate.IsHeld)
        {
            // The reason names the current holder, for example "changing the radio channel" while
            // SetChannelAsync holds a lease. A null reason falls back to generic wording.
            await _inputDialogService.ShowAlertAsync(
                "Please wait",
                $"Please wait for {_workGate.Reason ?? "the current operation"} to finish before ejecting your unit.");
            return;
        }

        // Stop the background auto-save for the whole eject, so a new one can't start
        // during the "unsaved changes" prompt that follows. Resumed at the end.
        _menuBuilder.PauseAutoSave();

        if (HasUnsavedChanges)
        {
            // A true result means the user chose "Eject Without Saving". The edits are not saved
            // and the eject goes on.
            var discard = await ConfirmDiscardUnsavedChangesAsync(forEject: true);
            if (!discard)
            {
                // This early return is outside the try block below, so auto-save has to be resumed
                // here by hand.
                _menuBuilder.ResumeAutoSave();
                return;
            }
        }

        // Only clear the unsynced flag once the eject has succeeded.
        var shouldClearUnsyncedAfterSuccess =
            _menuBuilder.HasUnsyncedSave && !_menuBuilder.HasPostSaveSyncMessage;

        // From here on, the finally block restarts detection, clears IsEjecting and resumes
        // auto-save on every path, whether the eject succeeds, fails or throws.
        IsEjecting = true;
        _deviceDetectionService.Stop();
        try
        {
            // Runs a full garbage collection and waits for pending finalizers on a background
            // thread. Objects left to finalizers can then let go of what they hold before the
            // eject is tried, without blocking the UI.
            await Task.Run(() => { GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); });
            var result = await _deviceEjectService.EjectAsync(device);
            // On failure the unsynced flag is left as it was, so the next-steps advice is still
            // given after a later eject that succeeds.
            if (!result.Success)
            {
                await _inputDialogService.ShowAlertAsync(
                    "Eject Failed",
                    result.ErrorMessage ?? "The device couldn't be ejected.");
                return;
            }

            // Uses the flag captured before the eject. It is true only when an auto-save reached
            // the unit and no post-save sync message had already been shown.
            if (shouldClearUnsyncedAfterSuccess)
            {
                _menuBuilder.ClearUnsyncedSave();
                await _inputDialogService.ShowAlertAsync(
                    "Next steps",
                    "Your latest playlist changes were auto-saved to the unit. After you disconnect your X360/X48, its green LED will start blinking. Wait until it stops, then power the unit off and back on before syncing your TX2000. This can take several minutes, so don't power the unit off while the light is still blinking.");
            }
        }
        finally
        {
            _deviceDetectionService.Start();
            IsEjecting = false;
            _menuBuilder.ResumeAutoSave();
        }
    }

    [RelayCommand]
    private async Task SetChannelAsync()
    {
        // Nothing happens if no unit is connected or its profile has no channel range. Both cases
        // return without any dialog.
        var device = _deviceDetectionService.CurrentDevice;
        var range = device?.Profile.RadioChannel;
        if (device is null || range is null)
        {
            return;
        }

        if (IsBackupOrRestoreInProgress)
        {
            await ShowOperationInProgressAlertAsync();
            return;
        }

        var drive = device.Drive.RootDirectory.FullName;
        // The file is read on a worker thread. Channel is null when the unit has no channel set.
        var reading = await Task.Run(() => RadioChannelFile.Read(drive));
        // The freshly read value is shown even if the user cancels the dialog below.
        RadioChannel = reading.Channel;

        // Picks one of three intros. With a 1-8 range, a reading of 3 gives the "currently on
        // Channel 3" text, a reading of 9 gives the "outside 1-8" text, and null gives the "no
        // channel set" text.
        var intro = reading.Channel is { } current
            ? range.Contains(current)
                ? $"Your {device.Profile.DisplayName} is currently on Channel {current}."
                : $"Your {device.Profile.DisplayName} is on channel {current}, which is outside {range.Min}-{range.Max}."
            : $"Your unit doesn't have a channel set yet.";

        // The count is Max - Min + 1, so both ends are included. A 1-8 range gives the eight
        // strings "1" through "8", laid out five per row.
        var options = Enumerable.Range(range.Min, range.Max - range.Min + 1).Select(n => n.ToString()).ToList();
        var picked = await _inputDialogService.ShowChoiceDialogAsync(
            "Set Radio Channel",
            intro + " If you would like to change the channel, please select the channel below that you would like to switch to. Please note that your TX2000 must be set to this same channel for communication.",
            options,
            buttonsPerRow: 5);
        // A null result means the dialog was closed without a choice, and the method ends with
        // nothing written.
        if (picked is null || !int.TryParse(picked, out var newChannel))
        {
            return;
        }

        // Checked again because the unit may have been unplugged while the choice dialog was open.
        if (_deviceDetectionService.CurrentDevice is null)
        {
            await _inputDialogService.ShowAlertAsync("Couldn't Set the Channel", "The device was disconnected.");
            return;
        }

        // Compared with the reading taken before the dialog opened, not with a new read.
        if (newChannel == reading.Channel)
        {
            await _inputDialogService.ShowAlertAsync("Radio Channel", $"Your unit is already on channel {newChannel}.");
            return;
        }

        // TryAcquire returns null when other work holds the gate. With using var, a lease that is
        // granted is released only when the method returns, after the closing alert.
        using var lease = _workGate.TryAcquire("changing the radio channel");
        if (lease is null)
        {
            await _inputDialogService.ShowAlertAsync(
                "Please wait",
                $"Please wait for {_workGate.Reason ?? "the current operation"} to finish, then set the channel again.");
            return;
        }

        // Write returns null on success and an error message on failure. That message is shown to
        // the user unchanged.
        var failure = await Task.Run(() => RadioChannelFile.Write(device.Profile, drive, newChannel));
        if (failure is not null)
        {
            await _inputDialogService.ShowAlertAsync("Couldn't Set the Channel", failure);
            return;
        }

        // Updated only after the write succeeds, so the button label never shows a channel that
        // failed to write.
        RadioChannel = newChannel;
        await _inputDialogService.ShowAlertAsync(
            "Radio Channel Set",
            $"Your unit is now on Channel {newChannel}. Set your TX2000 to channel {newChannel} as well. The unit and the remote must match.");
    }

    private void OnWordingChanged()
    {
        // Posts to the UI thread whichever thread raised the event. Bindings on WordingRevision
        // then re-read the wording.
        Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(WordingRevision)));
    }

    private void OnDeviceConnected(object? sender, DeviceConnectedEventArgs e)
    {
        // Posted for the same reason: HandleDeviceConnected changes bound properties, so it must
        // run on the UI thread.
        Dispatcher.UIThread.Post(() => HandleDeviceConnected(e.Device));
    }

    /// <summary>
    /// Runs on the UI thread, either from the constructor or from a posted connect event.
    /// </summary>
    private void HandleDeviceConnected(ConnectedDevice device)
    {
        IsDeviceConnected = true;
        DeviceStatusTitle = device.Profile.DisplayName;
        DeviceStatusSubtitle = "Drive " + device.DriveLetter + " · connected";
        CurrentDeviceModel = device.Profile.Model;
        SupportsRadioChannel = device.Profile.RadioChannel is not null;
        // Cleared first so a number from an earlier unit is not shown while the new unit's channel
        // is still being read.
        RadioChannel = null;
        if (SupportsRadioChannel)
        {
            _ = RefreshRadioChannelAsync(device);
        }

        // Shows the repair notice only when detection's last heal summary says it repaired an
        // incomplete ordered list.
        if (_deviceDetectionService.LastHealSummary is { RepairedIncompleteOrderedList: true })
        {
            _ = ShowIncompleteListRepairedAlertAsync();
        }
    }

    /// <summary>
    /// Pops the "your unit's list was incomplete" dialog once the main window is
    /// actually on screen, waiting up to about 20 seconds for it to appear.
    /// </summary>
    private async Task ShowIncompleteListRepairedAlertAsync()
    {
        // 80 attempts at 250 ms each is about 20 seconds.
        const int maxAttempts = 80; // about 20s if startup is very slow

        // The loop stops as soon as the window is visible. If it never appears within the limit,
        // the alert is shown anyway.
        for (var attempt = 0; attempt < maxAttempts && !IsMainWindowVisible(); attempt++)
        {
            await Task.Delay(250);
        }

        await _inputDialogService.ShowAlertAsync(
            "Your unit's list was incomplete",
            "The list your unit builds for its remote was cut short, most likely because the unit was powered off while its green light was still blinking. The program removed it so the unit builds a fresh one.\n\nAfter you disconnect your unit, its green light will start blinking. Wait until it stops, which can take several minutes, then power the unit off and back on before syncing your TX2000.");
    }

    private static bool IsMainWindowVisible()
    {
        // Returns false when the app is not using the classic desktop lifetime or has no main
        // window yet.
        var window = (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        return window is not null && window.IsVisible;
    }

    private void OnDeviceDisconnected(object? sender, EventArgs e)
    {
        // Restores the same defaults the fields start with, so the window looks as it did before
        // any unit connected.
        Dispatcher.UIThread.Post(() =>
        {
            IsDeviceConnected = false;
            DeviceStatusTitle = "No device connected";
            DeviceStatusSubtitle = "Plug in your BELTELIX X360 or X48";
            CurrentDeviceModel = null;
            SupportsRadioChannel = false;
            RadioChannel = null;
        });
    }

    /// <summary>
    /// Reads the channel for a newly connected unit on a worker thread.
    /// </summary>
    private async Task RefreshRadioChannelAsync(ConnectedDevice device)
    {
        var root = device.Drive.RootDirectory.FullName;
        var reading = await Task.Run(() => RadioChannelFile.Read(root));
        // Only show it if it's still the connected device, so a late read from a device
        // that has since gone doesn't leave the wrong number on screen.
        if (ReferenceEquals(_deviceDetectionService.CurrentDevice, device))
        {
            // Reference equality means a unit that reconnects as a new instance ignores a read
            // that was started for the old one.
            RadioChannel = reading.Channel;
        }
    }

    /// <summary>
    /// True if any page has edits that haven't been saved. Eject and app close use this
    /// together with <see cref="IsSavingInProgress"/> to decide whether to prompt first.
    /// </summary>
    public bool HasUnsavedChanges =>
        _categories.IsDirty || _menuBuilder.IsDirty || _solraNexEditor.IsDirty;

    /// <summary>
    /// True while a save is actually running rather than merely pending. Eject waits for
    /// this to clear before it continues.
    /// </summary>
    public bool IsSavingInProgress =>
        _categories.SaveCommand.IsRunning ||
        _menuBuilder.SaveCommand.IsRunning ||
        _menuBuilder.IsAutoSaving ||
        _solraNexEditor.SaveScriptCommand.IsRunning;

    /// <summary>
    /// Public so the app-close path can use the same auto-save pause as eject.
    /// </summary>
    public void PauseAutoSave() => _menuBuilder.PauseAutoSave();

    public void ResumeAutoSave() => _menuBuilder.ResumeAutoSave();

    /// <summary>
    /// A null ExecutionTask means that command is not running, so a completed task takes its place.
    /// The returned task finishes when all four have finished, and it faults if any of them
    /// faulted.
    /// </summary>
    public Task WaitForInProgressSavesAsync() => Task.WhenAll(
        _categories.SaveCommand.ExecutionTask ?? Task.CompletedTask,
        _menuBuilder.SaveCommand.ExecutionTask ?? Task.CompletedTask,
        _menuBuilder.PendingAutoSaveTask,
        _solraNexEditor.SaveScriptCommand.ExecutionTask ?? Task.CompletedTask);

    /// <summary>
    /// True while the Backup page is copying a backup off the device or loading a loadout
    /// back onto it.
    /// </summary>
    public bool IsBackupOrRestoreInProgress => _backup.IsBusy;

    /// <summary>
    /// True while any card-level work holds the shared device gate.
    /// </summary>
    public bool IsDeviceWorkInProgress => _workGate.IsHeld;

    /// <summary>
    /// Explains that card-level work is under way and asks the user to wait before closing.
    /// </summary>
    public Task ShowDeviceWorkInProgressAlertAsync() => _inputDialogService.ShowAlertAsync(
        "Please wait",
        $"Please wait for {_workGate.Reason ?? "the current operation"} to finish before closing SelsaRa. Closing while your unit is being written to can leave its card flagged for repair.");

    /// <summary>
    /// Wording depends on IsRestoring, using the restore text when a loadout is being written to
    /// the unit.
    /// </summary>
    public Task ShowOperationInProgressAlertAsync() => _inputDialogService.ShowAlertAsync(
        "Operation In Progress",
        _backup.IsRestoring
            ? "A loadout is currently being loaded onto your unit. Please wait for it to finish before closing SelsaRa."
            : "A loadout operation is currently in progress. Please wait for it to finish (or cancel it) before closing SelsaRa.");

    /// <summary>
    /// Shows the "Unsaved Changes" prompt and returns true if the user chose to continue
    /// anyway. <paramref name="forEject"/> switches the wording and confirm label to match
    /// the eject button.
    /// </summary>
    public async Task<bool> ConfirmDiscardUnsavedChangesAsync(bool forEject = false)
    {
        // Pages are listed in a fixed order. With only Categories and the playlist dirty, the text
        // reads "Categories and Current Playlist".
        var unsavedNames = new List<string>();
        if (_solraNexEditor.IsDirty) unsavedNames.Add("SolraNex Editor");
        if (_categories.IsDirty) unsavedNames.Add("Categories");
        if (_menuBuilder.IsDirty) unsavedNames.Add("Current Playlist");
        // Every dirty page is joined with "and". With all three dirty this reads "SolraNex Editor
        // and Categories and Current Playlist".
        var list = string.Join(" and ", unsavedNames);

        // Both branches return true only when the user picks the confirm button.
        if (forEject)
        {
            return await _inputDialogService.ShowConfirmAsync(
                "Unsaved Changes",
                $"You have unsaved changes in {list}. Ejecting now will discard them. Choose Cancel to go back, Save, then Eject.",
                "Eject Without Saving");
        }

        return await _inputDialogService.ShowConfirmAsync(
            "Unsaved Changes",
            $"You have unsaved changes in {list}. Closing now will discard them. Choose Cancel to go back and Save first.",
            "Close Without Saving");
    }

    /// <summary>
    /// Exposes the wording counter. OnWordingChanged raises change notification for it, which makes
    /// bound text refresh.
    /// </summary>
    public int WordingRevision => Wording.Revision;

    /// <summary>
    /// Removes the wording and device event handlers and stops detection. The settings and library
    /// handlers added in the constructor are not removed here.
    /// </summary>
    public void Dispose()
    {
        Wording.Changed -= OnWordingChanged;
        _deviceDetectionService.DeviceConnected -= OnDeviceConnected;
        _deviceDetectionService.DeviceDisconnected -= OnDeviceDisconnected;
        _deviceDetectionService.Stop();
    }
}
