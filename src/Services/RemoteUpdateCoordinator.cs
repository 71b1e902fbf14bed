/*
 * Runs the remote-firmware update from the main window. RunAsync opens the update dialog, and each
 * model choice or local file choice cancels the previous attempt and restages firmware into the
 * shared staged and image locals. A one-second timer watches for the remote in upgrade mode,
 * probes it when it appears, and reports this in the dialog. When the dialog reports start and an
 * image is staged, polling and any lookup stop, and FlashRemoteFlowAsync writes the image on a
 * worker thread and shows the outcome in the same dialog. The _running flag keeps a second call
 * from opening another dialog while one is open.
 */
using System.Globalization;
using System.Threading;
using Avalonia;
using Avalonia.Threading;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;
using SelsaRa.App.Utils.RemoteFirmware;
using SelsaRa.App.Views;

namespace SelsaRa.App.Services;

/// <summary>
/// Runs the whole "update the remote" story from the main window: open the helper, look for the
/// latest remote firmware for the chosen model, stage it, then - once the person has put the
/// remote into upgrade mode and the helper sees it answer - write it there.
///
/// The detection service only supplies the currently connected device, so the helper can start
/// with the matching model already chosen.
/// </summary>
public sealed partial class RemoteUpdateCoordinator
{
    private readonly IRemoteFirmwareService _firmware;
    private readonly IDeviceDetectionService _deviceDetection;
    /// <summary>
    /// Set only after an owner window is found, and cleared in the outer finally, so a call that
    /// returns early never leaves it true.
    /// </summary>
    private bool _running;

    public RemoteUpdateCoordinator(IRemoteFirmwareService firmware, IDeviceDetectionService deviceDetection)
    {
        _firmware = firmware;
        _deviceDetection = deviceDetection;
    }

    /// <summary>
    /// Runs the helper from opening to closing.
    /// </summary>
    public async Task RunAsync()
    {
        if (_running)
        {
            return;
        }

        // The dialog needs an owner window, so the method shows nothing and returns when there is
        // no classic desktop lifetime or no main window yet.
        var owner = Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.MainWindow
            : null;
        if (owner is null)
        {
            return;
        }

        _running = true;
        var dialog = new RemoteUpdateDialog();
        // Holds the task from ShowDialog so the method can wait for the window to close after a
        // result or error has been shown in it.
        Task? closed = null;
        try
        {
            // These locals are shared by the local functions, the timer and the start step, and
            // every new model or file choice resets them.
            StagedFirmware? staged = null;
            RemoteProgramImage? image = null;
            CancellationTokenSource? lookupCancel = null;

            DeviceModel? chosenModel = null;

            string ModelText(DeviceModel model) => $"{model} TX2000";

            // Choosing another model discards whatever was found for the previous one.
            async Task LookupAndStageAsync(DeviceModel model)
            {
                // Cancelling the old source stops its lookup or download and silences its Status
                // calls. The local copy in cancel keeps this run tied to its own token even after
                // a later choice replaces lookupCancel.
                lookupCancel?.Cancel();
                lookupCancel = new CancellationTokenSource();
                var cancel = lookupCancel;
                staged = null;
                image = null;
                chosenModel = model;

                var modelText = ModelText(model);
                var finalShown = false;

                void Status(string text, bool canStart, bool slow = false, double? percent = null, bool error = false)
                {
                    // Slow messages are progress and non-slow ones are final. For example, a 40%
                    // download report that arrives after "ready to install" is dropped because
                    // finalShown is already true.
                    if (cancel.IsCancellationRequested || (slow && finalShown))
                    {
                        return;
                    }

                    if (!slow)
                    {
                        // Once a final message is shown, late progress reports no longer replace it.
                        finalShown = true;
                    }

                    dialog.SetFirmwareStatus(text, canStart, slow, percent, error);
                }

                Status($"Looking for the latest {modelText} firmware…", false, slow: true);

                try
                {
                    var lookup = await _firmware.LookupAsync(model, cancel.Token);
                    switch (lookup.Status)
                    {
                        // The when clause sends an Available result without Info to the default
                        // branch, which shows the lookup's message or a generic error.
                        case RemoteFirmwareStatus.Available when lookup.Info is not null:
                            var info = lookup.Info;
                            Status($"Downloading {modelText} firmware {info.Firmware}…", false, slow: true, percent: 0);
                            // Each progress report calls Status again with the same text and a new
                            // percent, so reports that arrive after cancellation or after a final
                            // message are ignored.
                            var result = await _firmware.StageAsync(info, new Progress<double>(
                                percent => Status($"Downloading {modelText} firmware {info.Firmware}…", false, slow: true, percent: percent)),
                                cancel.Token);
                            // If a newer choice cancelled this run but staging still finished
                            // without throwing, the result is dropped so it can't overwrite the
                            // newer run's staged and image.
                            if (cancel.IsCancellationRequested)
                            {
                                break;
                            }

                            // staged and image are filled only here, after a successful stage, and
                            // only this message passes canStart true.
                            if (result.Staged is { } stagedFirmware)
                            {
                                staged = stagedFirmware;
                                image = stagedFirmware.Image;
                                Status(
                                    $"Latest {modelText} firmware: {stagedFirmware.Version}{FormatReleaseDate(info.Release)}. " +
                                    "Downloaded and checked, ready to install.",
                                    canStart: true);
                            }
                            else
                            {
                                Status(result.Error ?? "The firmware couldn't be prepared.", false, error: true);
                            }

                            break;
                        case RemoteFirmwareStatus.NotAvailable:
                            Status($"There's no firmware for the {modelText} available yet.", false, error: true);
                            break;
                        case RemoteFirmwareStatus.ServerUnreachable:
                            Status("Couldn't reach BELTELIX's server. Check your internet connection, then try again.", false, error: true);
                            break;
                        default:
                            Status(lookup.Message ?? "The firmware information from BELTELIX's server wasn't usable.", false, error: true);
                            break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // A newer lookup — or closing the window — took over.
                }
            }

            // A .hex file chosen on this computer replaces whatever the lookup found, staged the same way.
            async Task StageLocalFileAsync(string path)
            {
                lookupCancel?.Cancel();
                lookupCancel = new CancellationTokenSource();
                var cancel = lookupCancel;
                staged = null;
                image = null;
                dialog.SetFirmwareStatus($"Checking {Path.GetFileName(path)}…", false, true);
                // Checking the file runs off the UI thread. chosenModel is passed along and is
                // null if no model has been chosen yet.
                var result = await Task.Run(() => RemoteFirmwareService.StageFile(path, chosenModel));
                // The file check itself isn't cancellable, but if another choice came in while it
                // ran, its result is thrown away here.
                if (cancel.IsCancellationRequested)
                {
                    return;
                }

                if (result.Staged is { } local)
                {
                    staged = local;
                    image = local.Image;
                    dialog.SetFirmwareStatus($"{Path.GetFileName(path)} checked, ready to install.", true);
                }
                else
                {
                    dialog.SetFirmwareStatus(result.Error ?? "The firmware couldn't be prepared.", false, canRetry: true);
                }
            }

            // The returned tasks are discarded. LookupAndStageAsync catches its own cancellation,
            // so a replaced lookup ends quietly.
            dialog.ModelChosen += model => _ = LookupAndStageAsync(model);
            dialog.FileChosen += path => _ = StageLocalFileAsync(path);
            // ShowDialog returns a task that completes when the window closes, so the setup below
            // runs while the dialog is already showing.
            closed = dialog.ShowDialog(owner);

            var checking = false;
            var remoteReady = false;
            // A DispatcherTimer ticks on the UI thread, so checking and remoteReady are only read
            // and written there.
            var check = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            check.Tick += async (_, _) =>
            {
                // Skips a tick while the previous tick's search or probe is still awaiting, so
                // probes never overlap.
                if (checking)
                {
                    return;
                }

                checking = true;
                try
                {
                    var found = await Task.Run(() => RemoteBootloaderDevice.Find() is not null);
                    if (!found)
                    {
                        remoteReady = false;
                        dialog.SetRemoteStatus("Looking for your remote…", ready: false);
                        return;
                    }

                    // The probe runs only until it succeeds. Later ticks skip it while the device
                    // stays found, and the not-found branch resets remoteReady so a reconnected
                    // device is probed again.
                    if (!remoteReady)
                    {
                        remoteReady = await Task.Run(ProbeRemoteBootloader);
                    }

                    if (remoteReady)
                    {
                        dialog.SetRemoteStatus("Your remote is connected and ready.", ready: true);
                    }
                    else
                    {
                        dialog.SetRemoteStatus(
                            "A device was found, but it didn't answer. Disconnect it, then repeat the steps above.",
                            ready: false);
                    }
                }
                finally
                {
                    checking = false;
                }
            };
            check.Start();

            var current = _deviceDetection.CurrentDevice;
            if (current is not null)
            {
                dialog.SelectModel(current.Profile.Model);
            }

            try
            {
                var start = await dialog.WaitForStartAsync();
                // Starting without a staged image skips the flash, for example when the lookup
                // failed or is still running. Control then falls through to waiting for the window
                // to close.
                if (start && image is not null)
                {
                    // Polling stops first so no tick opens the device during the write. Cancelling
                    // the lookup keeps a late status message from changing the dialog.
                    check.Stop();
                    lookupCancel?.Cancel();
                    await FlashRemoteFlowAsync(dialog, image, staged?.Version);
                }
            }
            catch (Exception ex)
            {
                // Any exception from waiting or flashing is logged and shown in the still-open
                // dialog instead of escaping RunAsync.
                ErrorLog.Write("Remote update", ex);
                dialog.ShowResult(
                    "The update stopped unexpectedly: " + ex.Message + "\n\n" +
                    "The remote should still be in firmware upgrade mode. Repeat the steps and try again.",
                    showTip: false);
            }
            finally
            {
                // This also runs after the start branch has already stopped and cancelled;
                // stopping the timer or cancelling the token again does no harm.
                check.Stop();
                lookupCancel?.Cancel();
            }

            // Waiting for the close keeps _running true for the whole life of the window.
            await closed;
            closed = null;
        }
        finally
        {
            _running = false;
        }
    }

    /// <summary>
    /// Writes the staged image to the remote while showing progress, then shows how it ended.
    /// </summary>
    private static async Task FlashRemoteFlowAsync(
        RemoteUpdateDialog dialog,
        RemoteProgramImage image,
        string? firmwareVersion)
    {
        dialog.ShowProgress(0, "Updating your remote…", "Getting ready…");
        var progress = new Progress<FlashProgress>(state =>
        {
            // For example, 150 of 600 records gives 25. A total of 0 gives 0 instead of dividing
            // by zero.
            var percent = state.RecordsTotal == 0 ? 0 : state.RecordsDone * 100d / state.RecordsTotal;
            dialog.ShowProgress(percent, "Updating your remote…", state.Step);
        });

        FlashResult result;
        try
        {
            // The device is searched for again here because it may have gone since the last tick.
            // Both the search and the write run on a worker thread.
            result = await Task.Run(async () =>
            {
                var device = RemoteBootloaderDevice.Find();
                if (device is null)
                {
                    // The BeforeErase stage marks that nothing was written, so the final text
                    // leaves out the "stay in upgrade mode" note.
                    return new FlashResult(false, FlashStage.BeforeErase, "The remote isn't connected any more. Nothing was changed.", 0);
                }

                // The link is disposed when the lambda returns, after FlashAsync has finished.
                using var link = new RemoteHidLink(device);
                var session = new BootloaderSession(link);
                // CancellationToken.None means that once the write starts, nothing here can cancel
                // it.
                return await session.FlashAsync(image, progress, CancellationToken.None);
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only these exception types become a Writing-stage failure shown in the dialog. Any
            // other exception goes to the catch in RunAsync.
            ErrorLog.Write("Remote update", ex);
            result = new FlashResult(
                false,
                FlashStage.Writing,
                "The connection to the remote was lost (" + ex.Message + ").",
                0);
        }

        if (!result.Succeeded)
        {
            // Failures are logged with their stage and record count, wrapped in an IOException so
            // they go through the same ErrorLog.Write call.
            ErrorLog.Write("Remote update", new IOException(
                $"{result.Stage}: {result.Message} (records sent {result.RecordsSent:N0})"));
        }

        // Success text adds the expected version only when one is known. Failure text adds the
        // retry hint only for Writing-stage failures.
        dialog.ShowResult(
            result.Succeeded
                ? "Done. Your remote has the new firmware and is restarting. You can disconnect " +
                  "the USB cable now." +
                  (string.IsNullOrWhiteSpace(firmwareVersion)
                      ? string.Empty
                      : "\n\nWhen it starts, its screen should show V" + firmwareVersion + ".")
                : result.Message +
                  (result.Stage == FlashStage.Writing
                      ? "\n\nThe remote should stay in firmware upgrade mode, so you can repeat the steps and try again."
                      : string.Empty),
            result.Succeeded);
    }

    /// <summary>
    /// Turns the plain release date into a readable one. A date that doesn't parse is left
    /// out rather than shown garbled.
    /// </summary>
    private static string FormatReleaseDate(string release) =>
        DateTime.TryParse(
            release,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var date)
            ? " (" + date.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture) + ")"
            : string.Empty;
}
