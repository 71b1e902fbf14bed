using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;
using SelsaRa.App.ViewModels;
using SelsaRa.App.Views;

namespace SelsaRa.App.Services;

/// <summary>
/// Owns the "Erase all sounds" user flow end to end: scanning what is on the connected unit,
/// asking the user to confirm (with an option to turn off the usual backup), optionally backing
/// everything up first as an auto-saved loadout, and then clearing the sounds, the SolraNex
/// scripts and the playlist off the unit.
/// </summary>
public sealed class EraseUnitCoordinator
{
    /// <summary>
    /// How many auto-saved loadouts are kept when old ones are trimmed after an erase.
    /// </summary>
    private const int KeepAutoSavedLoadouts = 3;

    /// <summary>
    /// Reminder shown at the end of every erase result.
    /// </summary>
    private const string RestartReminder =
        "After disconnecting your X360/X48, its green LED will start " +
        "blinking. Wait until it stops, then power the unit off and " +
        "back on before syncing your TX2000. Don't power the unit off " +
        "while the light is still blinking.";

    private readonly MainWindowViewModel host;
    private readonly MenuBuilderViewModel menuBuilder;
    private readonly BackupViewModel backupScreen;
    private readonly IDeviceDetectionService deviceDetection;
    private readonly ILoadoutService loadoutService;
    private readonly IPlaylistService playlistService;
    private readonly IDeviceWorkGate workGate;
    private readonly INotificationSoundService ping;
    private readonly ISettingsService settings;
    private readonly IInputDialogService inputDialogService;

    /// <summary>
    /// Keeps a second call (a double click on the toolbar button, or a keyboard shortcut) from
    /// starting another erase while the first is still running.
    /// </summary>
    private bool isBusy;

    public EraseUnitCoordinator(
        MainWindowViewModel host,
        MenuBuilderViewModel menuBuilder,
        BackupViewModel backupScreen,
        IDeviceDetectionService deviceDetection,
        ILoadoutService loadoutService,
        IPlaylistService playlistService,
        IDeviceWorkGate workGate,
        INotificationSoundService ping,
        ISettingsService settings,
        IInputDialogService inputDialogService)
    {
        this.host = host;
        this.menuBuilder = menuBuilder;
        this.backupScreen = backupScreen;
        this.deviceDetection = deviceDetection;
        this.loadoutService = loadoutService;
        this.playlistService = playlistService;
        this.workGate = workGate;
        this.ping = ping;
        this.settings = settings;
        this.inputDialogService = inputDialogService;
    }

    /// <summary>
    /// Entry point behind the toolbar button.
    /// </summary>
    public async Task RunAsync()
    {
        // Guards against re-entry from a second click or shortcut; isBusy is only cleared in the
        // finally below, so every early return after this point still releases it.
        if (isBusy) return;
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Without a desktop main window there is nothing to parent the modal dialog to, so the
        // flow silently does nothing and isBusy is never set.
        if (window is null) return;
        isBusy = true;
        try
        {
            var device = deviceDetection.CurrentDevice;
            if (device is null)
            {
                await inputDialogService.ShowAlertAsync("Erase all sounds", "Connect your unit first.");
                return;
            }

            if (host.IsBackupOrRestoreInProgress || host.IsSavingInProgress || menuBuilder.IsBusy)
            {
                await inputDialogService.ShowAlertAsync(
                    "Erase all sounds",
                    "Another operation is still in progress. Wait for it to finish, then try again.");
                return;
            }

            // Checked up front, not just around the delete, because the user is about to sit through a
            // whole backup first -- failing after that, rather than before it, would make "Your unit
            // is busy" feel like a bug rather than a precondition.
            using var gate = workGate.TryAcquire("erasing your unit");
            // A null gate means another part of the app holds the device; the using declaration
            // keeps the gate held until RunAsync returns, across the backup and the delete.
            if (gate is null)
            {
                await inputDialogService.ShowAlertAsync(
                    "Erase all sounds",
                    $"Please wait for {workGate.Reason ?? "the current operation"} to finish, then try again.");
                return;
            }

            var dialog = new EraseUnitDialog();
            // The dialog task is started but not awaited here, so the dialog stays open while
            // RunInDialogAsync drives its states; awaiting it after the try keeps the gate held
            // until the user closes the result.
            var shown = dialog.ShowDialog(window);
            try
            {
                await RunInDialogAsync(dialog, device);
            }
            catch (Exception ex)
            {
                // The last line of defence rather than the only one.
                ErrorLog.Write("Erase unit", ex);
                dialog.ShowResult($"The erase stopped unexpectedly: {ex.Message}");
            }
            await shown;
        }
        finally
        {
            isBusy = false;
        }
    }

    private async Task RunInDialogAsync(EraseUnitDialog dialog, ConnectedDevice device)
    {
        var cardName = device.Profile.DisplayName;
        dialog.ShowAnalyzing($"Looking at your {cardName}…");

        ErasePlan plan;
        try
        {
            // The scan touches the card's file system, so it runs off the UI thread; only I/O and
            // access errors are reported here, anything else reaches the catch in RunAsync.
            plan = await Task.Run(() => UnitEraser.BuildPlan(device));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Erase unit: scan", ex);
            dialog.ShowResult($"Couldn't read your {cardName}: {ex.Message}");
            return;
        }

        // A plan with no sounds can still carry SolraNex scripts, so both counts must be zero
        // before the flow is treated as having nothing to do.
        if (plan.IsEmpty && plan.SolraNexScriptCount == 0)
        {
            // Not an abort, a no-op -- worth saying explicitly rather than showing a confirm
            // dialog that would read "erase 0 sounds" and look like a mistake.
            dialog.ShowResult($"There are no sounds or SolraNex scripts on your {cardName}, so there is nothing to erase.");
            return;
        }

        // Plural text is built by suffix: a count of 1 gives "category"/"subcategory", anything
        // else, including 0, gives "categories". N0 groups thousands, e.g. 1234 shows as "1,234".
        var subCategoriesNote = plan.SubCategoryCount > 0
            ? $" ({plan.SubCategoryCount:N0} subcategor{(plan.SubCategoryCount == 1 ? "y" : "ies")} included)"
            : string.Empty;
        var categories = $"{plan.CategoryCount:N0} categor{(plan.CategoryCount == 1 ? "y" : "ies")}{subCategoriesNote}";

        var summary = plan.IsEmpty
            ? $"Your {cardName} has no sounds. Tick the box below to delete its SolraNex scripts. "
            : $"Warning: this will delete {plan.SoundCount:N0} sound{(plan.SoundCount == 1 ? "" : "s")} and {categories} from your {cardName}. ";
        summary +=
            "If you do not have a backup, these files are not recoverable. If you are sure you wish to proceed, click Erase below.";

        var detail = plan.SolraNexScriptCount > 0
            ? "The unit's settings are kept. Your SolraNex scripts are kept too unless you tick the " +
              "box below, but scripts that play these sounds will have nothing to play until you add " +
              "sounds again. Your playlist is cleared along with the sounds."
            : "The unit's settings are kept. Your playlist is cleared along with the sounds.";
        if (menuBuilder.IsDirty)
        {
            detail += " Unsaved changes in Current Playlist will be lost.";
        }

        var backupNote = Wording.Apply(
            "The backup (sounds, SolraNex scripts and playlist) is saved as an auto-saved loadout on the Backup screen, so you can load it back later. On a full card it can take a long time, and if it doesn't finish, nothing is erased.");

        // A null label tells the dialog to hide the delete-scripts box, so deleteSolraNexScripts
        // can only come back true when the unit has scripts.
        var deleteScriptsLabel = plan.SolraNexScriptCount > 0
            ? $"Also delete all {plan.SolraNexScriptCount:N0} SolraNex script{(plan.SolraNexScriptCount == 1 ? "" : "s")}"
            : null;

        dialog.ShowConfirm(
            "Erase all sounds?",
            summary,
            detail,
            backupNote,
            deleteScriptsLabel);

        var (proceed, backUpFirst, deleteSolraNexScripts) = await dialog.WaitForDecisionAsync();
        if (!proceed)
        {
            dialog.Close();
            return;
        }

        // Timed from the first chance the dialog could be cancelled on this path, so a wedged
        // delete shows "slow card" language instead of sitting silent. The timer is stopped in
        // the finally block below.
        var stallClock = Stopwatch.StartNew();
        var isErasing = false;
        // Ticks once a second on the UI thread; the stall hint appears only after 20 seconds with
        // no progress report, because every progress callback restarts stallClock.
        var watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        watchdog.Tick += (_, _) =>
        {
            // Hint priority: a pending cancel wins over the erase and backup wording; isErasing
            // is only set true once the erase phase starts, so the backup phase gets the per-file
            // wording.
            if (stallClock.Elapsed >= TimeSpan.FromSeconds(20))
            {
                dialog.ShowStallHint(dialog.IsCancelling
                    ? "Stopping as soon as the file being copied finishes. " +
                      "If your card is slow this can take a few minutes; " +
                      "nothing on your unit has been changed."
                    : isErasing
                        ? "Still working. A slow card can take a while to " +
                          "delete a file. Please keep waiting."
                        : "Still working on this file. A slow card can take a " +
                          "few minutes. Please keep waiting.");
            }
        };
        watchdog.Start();
        string? autoSaveName = null;

        try
        {
            if (backUpFirst)
            {
                // The timestamp is taken once so the folder name stays fixed even if the save
                // takes minutes, e.g. "Auto-saved 2000-01-31_14-05-09".
                var saveTimestamp = DateTime.Now;
                autoSaveName = $"Auto-saved before erasing your {cardName}";
                // Falls back to Documents/BELTELIX/Backup when no destination is set; the prune
                // step below must resolve the same folder or it would trim a different set of
                // loadouts.
                var destination = settings.Current.BackupDestinationPath
                    ?? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "BELTELIX", "Backup");

                dialog.ShowProgress(0, "Step 1 of 2: backing up your unit", "Starting…",
                    true, "Please keep your unit connected until this finishes.");

                var backupProgress = new Progress<BackupProgress>(progress =>
                {
                    stallClock.Restart();
                    dialog.ShowProgress(progress.PercentComplete, "Step 1 of 2: backing up your unit",
                        Wording.Apply(progress.StatusText), true,
                        "Please keep your unit connected until this finishes.");
                });
                var saveResult = await loadoutService.SaveAsync(
                    device,
                    destination,
                    $"Auto-saved {saveTimestamp:yyyy-MM-dd_HH-mm-ss}",
                    autoSaveName,
                    null,
                    true,
                    backupProgress,
                    dialog.CancelToken);

                // Cancellation is checked on both the dialog and the save result, since either can
                // report it; in both cases the erase is never reached.
                if (dialog.IsCancelling || saveResult.WasCancelled)
                {
                    // A backup can be cancelled after files have already been copied; rescan now so
                    // the Backup screen doesn't keep showing a stale list.
                    backupScreen.RequestLoadoutRefresh();
                    dialog.ShowResult("Cancelled. Nothing on your unit was changed.");
                    return;
                }
                if (!saveResult.Succeeded)
                {
                    // At most three failure messages are shown, joined with "; ", to keep the
                    // dialog readable.
                    var reason = saveResult.Failures.Count == 0
                        ? "something went wrong"
                        : string.Join("; ", saveResult.Failures.Take(3));
                    dialog.ShowResult($"The backup didn't finish ({reason}), so nothing was erased and your unit has not been changed.");
                    return;
                }

                backupScreen.RequestLoadoutRefresh();
            }

            // From here on the flow is the delete itself; setting isErasing switches the stall
            // hint to its erase wording.
            isErasing = true;
            stallClock.Restart();
            var stage = backUpFirst
                ? "Step 2 of 2: erasing your unit"
                : "Erasing your unit";
            dialog.ShowProgress(0, stage, "Starting…",
                false, "Please keep your unit connected until this finishes.");

            var eraseProgress = new Progress<EraseProgress>(p =>
            {
                stallClock.Restart();
                // An empty erase reports 100% instead of dividing by zero; e.g. 3 of 12 gives
                // 25.0.
                var percent = p.Total == 0 ? 100.0 : p.Done * 100.0 / p.Total;
                dialog.ShowProgress(percent,
                    $"{stage}: {p.Done:N0} of {p.Total:N0}",
                    $"Deleting \"{p.CurrentName}\"…",
                    false,
                    "Please keep your unit connected until this finishes.");
            });

            // Stop the background drive scan before the first delete, not after the last.
            deviceDetection.Stop();
            EraseResult result;
            try
            {
                result = await Task.Run(() => UnitEraser.Erase(
                    device,
                    plan,
                    deleteSolraNexScripts,
                    eraseProgress));

                dialog.ShowProgress(100, stage, "Finishing up…",
                    false, "Please keep your unit connected until this finishes.");

                await Task.Run(() =>
                {
                    // Runs before detection restarts so a rescan cannot serve the pre-erase sound
                    // list from the cache.
                    device.InvalidateSoundListCache();
                    try
                    {
                        // Retire the local playlist copy too, so the pre-erase items are not
                        // loaded and saved straight back onto the unit.
                        playlistService.RetireLocalStash(device);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // A failure here is only logged, because the unit has already been erased
                        // and the result must still be shown.
                        ErrorLog.Write("Erase unit: retiring the playlist copy", ex);
                    }
                });
            }
            finally
            {
                deviceDetection.Start();
            }

            if (result.Failures.Count > 0)
            {
                // Partial failures are logged as one synthetic IOException carrying the count and
                // whether the unit went away.
                ErrorLog.Write("Erase unit", new IOException(
                    $"{result.Failures.Count:N0} item(s) couldn't be deleted; unit disconnected part-way: {result.UnitGone}"));
            }

            deviceDetection.NotifyDeviceContentChanged();

            if (backUpFirst)
            {
                try
                {
                    // Pruning is best effort: an I/O or access error is logged and the result
                    // still shows, keeping the newest KeepAutoSavedLoadouts (3) auto-saved
                    // loadouts.
                    await loadoutService.PruneAutoSavedAsync(
                        settings.Current.BackupDestinationPath
                        ?? Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                            "BELTELIX", "Backup"),
                        KeepAutoSavedLoadouts,
                        null);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    ErrorLog.Write("Erase unit: trimming old auto-saved loadouts", ex);
                }
                backupScreen.RequestLoadoutRefresh();
            }

            ping.PlayPing();

            dialog.ShowResult(Wording.Apply(Describe(plan, result, autoSaveName, cardName, deleteSolraNexScripts)));
        }
        finally
        {
            // Stops the watchdog on every path, including the cancel and backup-failure returns,
            // so no hint appears on a finished dialog.
            watchdog.Stop();
        }
    }

    private static string Describe(
        ErasePlan plan, EraseResult result, string? autoSaveName, string cardName, bool scriptsDeleted)
    {
        var lines = new List<string>();

        // A disconnected unit takes precedence over any failure list, since the remaining items
        // were never attempted.
        if (result.UnitGone)
        {
            lines.Add($"Your {cardName} was disconnected part-way through, so it is only partly erased. Reconnect it and run Erase all sounds again.");
        }
        else if (result.Failures.Count == 0)
        {
            var erasedParts = new List<string>();
            if (!plan.IsEmpty)
            {
                erasedParts.Add($"{plan.SoundCount:N0} sound{(plan.SoundCount == 1 ? "" : "s")} and {plan.CategoryCount:N0} categor{(plan.CategoryCount == 1 ? "y" : "ies")}");
            }
            // The script count is shown only when the user chose to delete scripts and at least
            // one was actually removed.
            if (scriptsDeleted && result.ScriptsDeleted > 0)
            {
                erasedParts.Add($"{result.ScriptsDeleted:N0} SolraNex script{(result.ScriptsDeleted == 1 ? "" : "s")}");
            }

            lines.Add(erasedParts.Count > 0
                ? $"Done. Erased from your {cardName}: {string.Join(" and ", erasedParts)}."
                : $"Done. Nothing was deleted from your {cardName}.");
        }
        else
        {
            var someFailures = string.Join("; ", result.Failures.Take(3));
            // Lists three failures and summarises the rest, e.g. 7 failures gives three names and
            // " and 4 more".
            var more = result.Failures.Count > 3 ? $" and {result.Failures.Count - 3:N0} more" : string.Empty;
            lines.Add($"Erased most of your {cardName}, but {result.Failures.Count:N0} item{(result.Failures.Count == 1 ? "" : "s")} couldn't be deleted: {someFailures}{more}. " +
                      "Run Erase all sounds again, or delete them by hand.");
        }

        if (autoSaveName is not null)
        {
            lines.Add($"Your sounds were saved first as the loadout \"{autoSaveName}\" on the Backup screen.");
        }

        // The restart reminder is always the last paragraph, whatever the outcome.
        lines.Add(RestartReminder);

        return string.Join("\n\n", lines);
    }
}
