using SelsaRa.App.Models;
using SelsaRa.App.Utils;
using SelsaRa.App.ViewModels;
using SelsaRa.App.Views;

namespace SelsaRa.App.Services;

/// <summary>
/// The "Update unit firmware" flow.
///
/// First it reads the version of the connected unit and looks up which firmware BELTELIX publishes for it. Then,
/// once the person holding the unit agrees, it downloads that firmware and copies the file onto the unit's drive.
/// The unit reflashes itself from the file the next time it is powered on.
///
/// Nothing is left on the unit's drive unless its SHA256, read back from the unit, matches the download.
/// </summary>
public sealed class UnitFirmwareCoordinator
{
    // BELTELIX's advice: update the unit and the remote at the same time.
    public const string PairWarning =
        "Tip: update your unit and your remote at the same time. If only one of them is updated, "
        + "they may stop talking to each other until the other one is updated too.";

    private readonly MainWindowViewModel _host;
    private readonly MenuBuilderViewModel _menuBuilder;
    private readonly IDeviceDetectionService _deviceDetection;
    private readonly IDeviceWorkGate _workGate;
    private readonly IUnitFirmwareService _firmware;
    private readonly IInputDialogService _inputDialogService;

    // Re-entrancy guard: a second request while this flow runs is ignored.
    private bool _isRunning;

    public UnitFirmwareCoordinator(
        MainWindowViewModel host,
        MenuBuilderViewModel menuBuilder,
        IDeviceDetectionService deviceDetection,
        IDeviceWorkGate workGate,
        IUnitFirmwareService firmware,
        IInputDialogService inputDialogService)
    {
        _host = host;
        _menuBuilder = menuBuilder;
        _deviceDetection = deviceDetection;
        _workGate = workGate;
        _firmware = firmware;
        _inputDialogService = inputDialogService;
    }

    public async Task RunAsync()
    {
        var window = (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null)
            return;

        if (_isRunning)
        {
            return;
        }

        _isRunning = true;
        try
        {
        var device = _deviceDetection.CurrentDevice;
        if (device is null)
        {
            await _inputDialogService.ShowAlertAsync("Update unit firmware", "Connect your unit first.");
            return;
        }

        // No device operation runs while another one is under way.
        if (_host.IsBackupOrRestoreInProgress || _host.IsSavingInProgress || _menuBuilder.IsBusy)
        {
            await _inputDialogService.ShowAlertAsync("Update unit firmware",
                "Another operation is still in progress. Wait for it to finish, then try again.");
            return;
        }

        // TryAcquire returns null while another part of the app holds the gate. Its Reason then
        // names that work for the message.
        using var operation = _workGate.TryAcquire("updating your unit's firmware");
        if (operation is null)
        {
            await _inputDialogService.ShowAlertAsync("Update unit firmware",
                $"Please wait for {_workGate.Reason ?? "the current operation"} to finish, then try again.");
            return;
        }

        var dialog = new UnitFirmwareDialog();
        // The dialog is opened without awaiting it so this flow can drive its pages. It is awaited
        // below, so RunAsync returns only once the person closes it.
        var dialogTask = dialog.ShowDialog(window);
        try
        {
            // Cancellation from the dialog's token surfaces here as OperationCanceledException. No
            // result page is shown for it.
            await RunFlowAsync(dialog, device);
        }
        catch (OperationCanceledException)
        {
            // The download was stopped.
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Unit firmware", ex);
            dialog.ShowResult("Update unit firmware", $"This stopped unexpectedly: {ex.Message}", false);
        }

        // The work-gate operation acquired above stays held until this point, so no other device
        // work can start while the dialog is still open.
        await dialogTask;
        }
        finally
        {
            // This is reset in finally so that a flow which threw can still be started again.
            _isRunning = false;
        }
    }

    private async Task RunFlowAsync(UnitFirmwareDialog dialog, ConnectedDevice device)
    {
        var displayName = device.Profile.DisplayName;
        var model = device.Profile.Model;
        var token = dialog.CancelToken;

        // The same busy page stays up during both the version read and the catalogue lookup.
        // Either one can be cancelled through the token.
        dialog.ShowBusy("Checking your unit…", "Looking at your unit's version and asking BELTELIX's server for the current firmware.");

        // The unit's version is read first, then BELTELIX's catalogue is asked.
        var currentVersion = await Task.Run(() => UnitVersionFile.Read(device), token);
        var lookup = await _firmware.LookupAsync(model, token);

        // An Available status without Info is treated as a failure too. Everything below relies on
        // info being non-null.
        if (lookup.Status != RemoteFirmwareStatus.Available || lookup.Info is null)
        {
            var failure = lookup.Status switch
            {
                RemoteFirmwareStatus.NotAvailable => $"There is no firmware published for the {displayName} yet.",
                RemoteFirmwareStatus.ServerUnreachable =>
                    "BELTELIX's server couldn't be reached. Check your internet connection and try again.",
                _ => lookup.Message ?? "The firmware information from BELTELIX's server wasn't usable."
            };
            dialog.ShowResult("Update unit firmware", failure, false);
            return;
        }

        var info = lookup.Info;

        // A published version of "0" means BELTELIX gave no usable version number for the file.
        var newerIsKnown = UnitVersionFile.Compare(info.Version, "0") != 0;
        // This is null when the unit reports no version or the catalogue gave no usable one. The
        // comparison below then treats null as "not up to date".
        int? comparison = currentVersion is null || !newerIsKnown
            ? null
            : UnitVersionFile.Compare(currentVersion, info.Version);
        // Lifted comparison on a null int? yields false. So a missing version never counts as up
        // to date, and the later branches decide instead.
        var isUpToDate = comparison >= 0;

        string title, message, actionLabel;

        if (currentVersion is null)
        {
            title = $"Your {displayName} needs a firmware update";
            message = $"Your unit doesn't report a firmware version, which means it has older firmware. "
                      + $"The current version is {info.Version}.";
            actionLabel = "Download to unit";
        }
        else if (isUpToDate)
        {
            title = $"Your {displayName} is up to date";
            message = $"Your unit has firmware {currentVersion}. The current version is {info.Version}. "
                      + "You can still put the firmware file on the unit again.";
            actionLabel = "Install again anyway";
        }
        else if (!newerIsKnown)
        {
            title = $"Update your {displayName}?";
            message = $"Your unit has firmware {currentVersion}. BELTELIX hasn't published a version number for the "
                      + "current file, so the app can't tell whether it is newer.";
            actionLabel = "Download to unit";
        }
        else
        {
            title = $"A firmware update is available for your {displayName}";
            message = comparison < 0
                ? $"Your unit has firmware {currentVersion}. The current version is {info.Version}."
                : $"Your unit has firmware {currentVersion}. The current version is {info.Version}, "
                  + $"which the app can't compare with it.";
            actionLabel = "Download to unit";
        }

        dialog.ShowOffer(title, message, actionLabel);

        // A false result means the person declined the offer. The dialog then stays on the offer
        // page with no result shown.
        if (!await dialog.WaitForStartAsync())
        {
            return;
        }

        // ------------------------------------------------------------------
        // Download and verify. SHA256 guards against damage on the way, not against an attacker who controls
        // the source.
        // ------------------------------------------------------------------
        dialog.ShowBusy("Downloading the firmware…", "Fetching the file from BELTELIX and checking it.", 0);
        var progress = new Progress<double>(p => dialog.ShowBusy(
            "Downloading the firmware…", "Fetching the file from BELTELIX and checking it.", p));

        // A null Staged means the download or its SHA256 check failed. Error carries the reason
        // when there is one.
        var staged = await _firmware.StageAsync(info, progress, token);
        if (staged.Staged is null)
        {
            dialog.ShowResult("Update unit firmware", staged.Error ?? "The firmware couldn't be prepared.", false);
            return;
        }

        dialog.ShowBusy(
            "Copying the firmware to your unit…",
            "Please don't disconnect the unit.",
            locked: true);

        // The catalogue's FileName is placed at the drive root, where the unit looks for it.
        var destination = Path.Combine(device.Drive.RootDirectory.FullName, info.FileName);

        // Device detection is paused while the file is copied to the unit's drive.
        string? copyError = null;
        // Start runs in finally, so detection always resumes even if the copy throws.
        _deviceDetection.Stop();
        try
        {
            // No cancellation token is passed here. Once the copy begins, cancelling the dialog
            // does not interrupt it.
            copyError = await Task.Run(() => CopyToUnit(staged.Staged.Path, destination, staged.Staged.Sha256));
        }
        finally
        {
            _deviceDetection.Start();
        }

        if (copyError is not null)
        {
            dialog.ShowResult("Update unit firmware", copyError, false);
            return;
        }

        // ------------------------------------------------------------------
        // The unit reflashes itself from the file the next time it is powered on.
        // ------------------------------------------------------------------
        var lightCue = device.Profile.BlinksDecoyLedsDuringFirmwareUpdate
            ? "After a few seconds, the white decoy LEDs begin blinking, indicating the update is taking place."
            : "The green power LED stays solid for about 30 seconds while the update is performed.";

        dialog.ShowResult(
            "The firmware is on your unit",
            $"The {info.Version} firmware file is now on your {displayName}. To finish the update:\n\n"
            + $"1.  Eject your {displayName} and disconnect it from the computer.\n"
            + $"2.  Leave it powered on. {lightCue}\n"
            + $"3.  The green power LED will begin blinking. When it stops, the update is complete.\n\n"
            + $"Don't turn off your {displayName} until then.\n\n"
            + $"To confirm, reconnect your {displayName} and click Update unit firmware. "
            + $"It should show version {info.Version}.",
            true);
    }

    /// <summary>
    /// Copies the verified file into the unit's mass storage area and proves the copy is whole. Returns the
    /// message to show the person holding the unit, or null on success.
    ///
    /// If the proof fails the copied file is deleted again, because the unit reads it itself.
    /// </summary>
    private static string? CopyToUnit(string source, string destination, string sha256)
    {
        try
        {
            // Overwriting lets "Install again anyway" replace a firmware file already on the
            // drive.
            File.Copy(source, destination, overwrite: true);

            // Flush before the read-back below.
            DeviceFlush.File(destination);

            using var uploaded = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The hash is taken from the file as read back from the unit's drive, not from the
            // staged copy.
            var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(uploaded));

            // Convert.ToHexString yields upper-case hex, while the published value may be in
            // either case, so the comparison ignores case.
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The read stream is closed first. With FileShare.Read it would otherwise block
                // deleting the file it is reading.
                uploaded.Dispose();
                TryRemove(destination);
                return "The file on your unit didn't match the download, so it was removed. Please try again.";
            }

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Unit firmware: copying to the unit", ex);
            // The file is also removed after a failed or partial copy, so the unit never finds a
            // truncated file to flash from.
            TryRemove(destination);
            return $"The firmware couldn't be copied to your unit ({ex.Message}). "
                   + "Nothing was left on the unit; please try again.";
        }
    }

    /// <summary>
    /// Removal failures are only logged. The caller has already chosen the message to show, and a
    /// second error must not replace it.
    /// </summary>
    private static void TryRemove(string path)
    {
        try
        {
            DeviceDelete.File(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Unit firmware: removing a bad copy", ex);
        }
    }
}
