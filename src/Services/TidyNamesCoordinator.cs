/*
 * Runs the file-name clean-up from start to finish, one run at a time, inside a single modal
 * dialog. RunAsync turns the request away if no unit is connected, another job is busy or edits
 * are unsaved. It then reserves the device work gate and opens the dialog. RunWithDialogAsync
 * drives the dialog through its stages: scan for a plan, ask for confirmation, optionally save a
 * backup loadout, rename on a worker thread, trim old auto-saves and show a summary. The gate
 * reservation and the re-entry flag stay held until the user closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;
using SelsaRa.App.ViewModels;
using SelsaRa.App.Views;

namespace SelsaRa.App.Services;

/// <summary>
/// Runs the "Clean-up File Names" modal: confirms, auto-saves a backup, renames files and
/// rewrites the playlist.
/// </summary>
public sealed class TidyNamesCoordinator
{
    /// <summary>
    /// Passed to PruneAutoSavedAsync after a backed-up rename, so older auto-saved loadouts beyond
    /// this count are trimmed.
    /// </summary>
    private const int AutoSaveKeepCount = 3;
    /// <summary>
    /// BuildResultSummary always adds this as the last paragraph, so it appears after every
    /// finished rename, even a partial one.
    /// </summary>
    private const string AfterDisconnectTip = "After disconnecting your X360/X48, its green LED will start blinking. Wait until it stops, then power the unit off and back on before syncing your TX2000. Don't power the unit off while the light is still blinking.";

    private readonly MainWindowViewModel _host;
    private readonly MenuBuilderViewModel _menuBuilder;
    private readonly SolraNexEditorViewModel _solraNex;
    private readonly BackupViewModel _backupScreen;
    private readonly IDeviceDetectionService _deviceDetection;
    private readonly ILoadoutService _loadoutService;
    private readonly IPlaylistService _playlistService;
    private readonly IDeviceWorkGate _workGate;
    private readonly INotificationSoundService _notificationSound;
    private readonly ISettingsService _settings;
    private readonly IInputDialogService _inputDialogService;
    /// <summary>
    /// Re-entry guard: a second RunAsync call made while one is awaiting the dialog returns at
    /// once, with no alert.
    /// </summary>
    private bool _isRunning;

    public TidyNamesCoordinator(
        MainWindowViewModel host,
        MenuBuilderViewModel menuBuilder,
        SolraNexEditorViewModel solraNex,
        BackupViewModel backupScreen,
        IDeviceDetectionService deviceDetection,
        ILoadoutService loadoutService,
        IPlaylistService playlistService,
        IDeviceWorkGate workGate,
        INotificationSoundService ping,
        ISettingsService settings,
        IInputDialogService inputDialogService)
    {
        _host = host;
        _menuBuilder = menuBuilder;
        _solraNex = solraNex;
        _backupScreen = backupScreen;
        _deviceDetection = deviceDetection;
        _loadoutService = loadoutService;
        _playlistService = playlistService;
        _workGate = workGate;
        _notificationSound = ping;
        _settings = settings;
        _inputDialogService = inputDialogService;
    }

    public async Task RunAsync()
    {
        if (_isRunning) return;
        // When the app has no classic desktop lifetime or main window, the method returns before
        // setting the flag, so a later call can still run.
        var window = (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null) return;
        _isRunning = true;

        try
        {
            var device = _deviceDetection.CurrentDevice;
            if (device is null)
            {
                await _inputDialogService.ShowAlertAsync("Clean-up File Names", "Connect your unit first.");
                return;
            }
            // Each of these checks only shows an alert and returns; the gate has not been taken
            // yet, so nothing needs releasing.
            if (_host.IsBackupOrRestoreInProgress || _host.IsSavingInProgress || _menuBuilder.IsBusy)
            {
                await _inputDialogService.ShowAlertAsync("Clean-up File Names",
                    "Another operation is still in progress. Wait for it to finish, then try again.");
                return;
            }
            if (_menuBuilder.IsDirty || _solraNex.IsDirty)
            {
                // When both editors are dirty, the message names only Current Playlist, because
                // the conditional tests the playlist editor first.
                await _inputDialogService.ShowAlertAsync("Clean-up File Names",
                    $"You have unsaved changes in {(_menuBuilder.IsDirty ? "Current Playlist" : "SOLRANEX")}. " +
                    "Save or discard them first, then clean up the file names.");
                return;
            }
            // A null reservation means the gate is held elsewhere. The `using` releases it only
            // when RunAsync's try block ends, after the dialog has closed.
            using var reservation = _workGate.TryAcquire("cleaning up file names");
            if (reservation is null)
            {
                await _inputDialogService.ShowAlertAsync("Clean-up File Names",
                    $"Please wait for {_workGate.Reason ?? "the current operation"} to finish, then try again.");
                return;
            }

            var dialog = new TidyNamesDialog();
            // The dialog task is not awaited here, so RunWithDialogAsync can keep changing the
            // dialog's contents while it is open. Awaiting it later makes RunAsync finish only
            // once the user closes the window.
            Task dialogTask = dialog.ShowDialog(window);

            try
            {
                await RunWithDialogAsync(dialog, device);
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Clean-up File Names", ex);
                // Any exception that gets past RunWithDialogAsync is logged and shown as the
                // result in the same dialog, rather than closing it.
                dialog.ShowResult($"Cleaning up the file names stopped unexpectedly: {ex.Message}");
            }

            await dialogTask;
        }
        finally
        {
            if (_isRunning)
            {
                _isRunning = false;
            }
        }
    }

    /// <summary>
    /// Moves the open dialog through analyzing, confirm, progress and result views. Its only early
    /// close is when the user declines; every other return leaves a result on screen.
    /// </summary>
    private async Task RunWithDialogAsync(TidyNamesDialog dialog, ConnectedDevice device)
    {
        dialog.ShowAnalyzing($"Looking at the sounds on your {device.Profile.DisplayName}…");
        NameTidyPlan plan;
        try
        {
            // The scan runs on the thread pool so the UI stays responsive. Only I/O and access
            // errors are handled here; other exceptions reach the catch in RunAsync.
            plan = await Task.Run(() => UnitNameTidy.BuildPlan(device));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Clean-up File Names: scan", ex);
            dialog.ShowResult($"Couldn't read your {device.Profile.DisplayName}: {ex.Message}");
            return;
        }

        if (plan.Renames.Count == 0)
        {
            // With nothing to rename, the message tells apart "all renames blocked by name
            // clashes" from "no prefixes found". For example, 2 skipped files give "2 files have
            // an ID prefix…".
            dialog.ShowResult(plan.Skipped.Count > 0
                ? $"Nothing could be renamed. {plan.Skipped.Count:N0} file{(plan.Skipped.Count == 1 ? "" : "s")} have an ID prefix, but removing it would give " +
                  "the same name as another file in the same folder."
                : $"No file names on your {device.Profile.DisplayName} need cleaning up.");
            return;
        }

        // Example: 12 renames out of 340 sound files with 1 affected script gives "12 of 340 sound
        // files will be renamed, and 1 SolraNex script will be updated to match."
        string countText =
            $"{plan.Renames.Count:N0} of {plan.SoundFileCount:N0} sound files will be renamed" +
            (plan.ScriptsAffected > 0
                ? $", and {plan.ScriptsAffected:N0} SolraNex script{(plan.ScriptsAffected == 1 ? "" : "s")} will be updated to match."
                : ".");

        var notes = new List<string>();
        // The playlist note appears only when the playlist file exists on the unit at confirmation
        // time.
        if (File.Exists(device.PlaylistPath))
        {
            notes.Add("Your playlist is updated to match.");
        }
        if (plan.Skipped.Count > 0)
        {
            // Singular and plural forms are chosen together, giving "1 file is left as it is" or
            // "3 files are left as they are".
            notes.Add($"{plan.Skipped.Count:N0} file{(plan.Skipped.Count == 1 ? " is" : "s are")} left as {(plan.Skipped.Count == 1 ? "it is" : "they are")} " +
                "because the new name would match another file in the same folder (listed at the end).");
        }
        if (plan.ImportFolderLeftAlone)
        {
            notes.Add("Sounds in the \"ProHunt Imported\" folder are left as they are, so imported scripts keep working.");
        }

        // Build the full change list for the drill-down. Renames first, then
        // the skipped ones (with the reason).
        var changes = plan.Renames
            .Select(r => $"{r.OldRelativePath}   →   {r.NewName}")
            .Concat(plan.Skipped.Select(s => $"Skipped: {s.RelativePath} ({s.Reason})"))
            .ToList();

        string backupTip = Wording.Apply(
            "The backup (sounds, SolraNex scripts and playlist) is saved as an auto-saved loadout on the Backup screen, so you can load it back later. " +
            "On a full card it can take a long time, and if it doesn't finish, nothing is renamed.");

        dialog.ShowConfirm(
            "Clean up file names?",
            $"This will remove library/ID prefixes from any file names that may have them. " +
            $"References in SolraNex files to any renamed files will be updated automatically.",
            countText,
            changes,
            string.Join(" ", notes),
            backupTip);

        // backUpBeforeRenaming decides whether the backup step runs. When it is false there is no auto-save,
        // so no pruning happens and the summary names no backup.
        var (proceed, backUpBeforeRenaming) = await dialog.WaitForDecisionAsync();
        // Declining closes the dialog, which completes the dialog task RunAsync is awaiting;
        // nothing has been written at this point.
        if (!proceed)
        {
            dialog.Close();
            return;
        }

        // From here on a long rename can block no matter what the dialog does, so it
        // has to say so — and stop saying so as soon as it has finished.
        var phaseWatch = Stopwatch.StartNew();
        // Picks which stall message the timer shows; it is set to true once the backup step is
        // over.
        bool phaseIsRenaming = false;
        var phaseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Ticks every second, but shows a hint only after 20 seconds with no progress, since each
        // progress report restarts the stopwatch. A last report at 5 s followed by silence brings
        // the hint at about 25 s.
        phaseTimer.Tick += (_, _) =>
        {
            if (phaseWatch.Elapsed >= TimeSpan.FromSeconds(20))
            {
                dialog.ShowStallHint(dialog.IsCancelling
                    ? "Stopping as soon as the file being copied finishes. If your card is slow this can take a few minutes; no file has been renamed."
                    : phaseIsRenaming
                        ? "Still working. A slow card can take a while. Please keep waiting."
                        : "Still working on this file. A slow card can take a few minutes. Please keep waiting.");
            }
        };
        phaseTimer.Start();
        string? autoSaveName = null;
        try
        {
            // Auto-save a backup loadout first, so the rename is reversible.
            if (backUpBeforeRenaming)
            {
                DateTime now = DateTime.Now;
                // Stays null when the backup is skipped, and BuildResultSummary uses that to leave
                // out the backup sentence.
                autoSaveName = $"Auto-saved before cleaning up file names on your {device.Profile.DisplayName}";
                string destination = ResolveBackupDestination();
                dialog.ShowProgress(0, "Step 1 of 2: backing up your unit", "Starting…",
                    allowCancel: true, keepOpenNote: "Please keep your unit connected until this finishes.");
                var progress = new Progress<BackupProgress>(p =>
                {
                    phaseWatch.Restart();
                    dialog.ShowProgress(
                        p.PercentComplete,
                        "Step 1 of 2: backing up your unit",
                        Wording.Apply(p.StatusText),
                        allowCancel: true,
                        keepOpenNote: "Please keep your unit connected until this finishes.");
                });
                // The loadout is stamped with the local time in year-month-day_hour-minute-second
                // form, and the dialog's cancel token is passed so the user can stop a long
                // backup.
                var saveResult = await _loadoutService.SaveAsync(
                    device, destination,
                    $"Auto-saved {now:yyyy-MM-dd_HH-mm-ss}",
                    autoSaveName,
                    note: null,
                    isAutoSaved: true,
                    progress: progress,
                    cancellationToken: dialog.CancelToken);
                // Cancellation is checked on both the dialog flag and the save result, so a cancel
                // pressed just as the save returns still stops before any rename.
                if (dialog.IsCancelling || saveResult.WasCancelled)
                {
                    // A partial loadout may already be written; let it join the list.
                    _backupScreen.RequestLoadoutRefresh();
                    dialog.ShowResult("Cancelled. No file on your unit was changed.");
                    return;
                }
                if (!saveResult.Succeeded)
                {
                    // At most the first three failure messages are joined with semicolons; an
                    // empty failure list falls back to generic wording.
                    string why = saveResult.Failures.Count == 0
                        ? "something went wrong"
                        : string.Join("; ", saveResult.Failures.Take(3));
                    dialog.ShowResult(
                        $"The backup didn't finish ({why}), so nothing was renamed and your unit has not been changed.");
                    return;
                }
                // Refreshes the Backup screen so the new auto-saved loadout appears there before
                // renaming starts.
                _backupScreen.RequestLoadoutRefresh();
            }

            phaseIsRenaming = true;
            phaseWatch.Restart();

            string renameTitle = backUpBeforeRenaming ? "Step 2 of 2: renaming your files" : "Renaming your files";
            // Cancel is turned off from here, because the rename step takes no cancellation token.
            dialog.ShowProgress(0, renameTitle, "Starting…", allowCancel: false,
                keepOpenNote: "Please keep your unit connected until this finishes.");
            var renameProgress = new Progress<NameTidyProgress>(p =>
            {
                // Progress is a heartbeat for the stall hint.
                phaseWatch.Restart();
                // Example: 3 done of 12 gives 25%. A total of 0 is shown as 100% so the division
                // never runs with a zero divisor.
                double pct = p.Total == 0 ? 100.0 : (p.Done * 100.0 / p.Total);
                dialog.ShowProgress(pct, $"{renameTitle}: {p.Done:N0} of {p.Total:N0}", $"\"{p.CurrentName}\"",
                    allowCancel: false,
                    keepOpenNote: "Please keep your unit connected until this finishes.");
            });

            // Device detection is paused during the rename and restarted in the finally block,
            // even if Execute throws. The sound-list cache is cleared only when Execute returns.
            _deviceDetection.Stop();
            NameTidyResult result;
            try
            {
                result = await Task.Run(() => UnitNameTidy.Execute(device, plan, _playlistService, renameProgress));
                device.InvalidateSoundListCache();
            }
            finally
            {
                _deviceDetection.Start();
            }

            // Log partial failures so they can be found later.
            if (!result.Succeeded)
            {
                ErrorLog.Write("Clean-up File Names",
                    new IOException($"{result.Failures.Count:N0} item(s) failed; {result.ScriptFailures:N0} script write(s) failed; playlist error: {result.PlaylistError is not null}; unit disconnected part-way: {result.UnitGone}"));
            }

            // Called after every completed Execute, including partial failures, because some files
            // may have changed.
            _deviceDetection.NotifyDeviceContentChanged();

            // Keep the rename's auto-save, but only the three most recent. Done after
            // the rename so the save above can never have thinned the older ones.
            if (backUpBeforeRenaming)
            {
                try
                {
                    // The same destination used for the save is resolved again. An I/O or access
                    // error while trimming is only logged, so the rename result is still shown.
                    await _loadoutService.PruneAutoSavedAsync(ResolveBackupDestination(), AutoSaveKeepCount, null);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    ErrorLog.Write("Clean-up File Names: trimming old auto-saved loadouts", ex);
                }
                _backupScreen.RequestLoadoutRefresh();
            }

            // The ping plays once the work has finished, whether or not every item succeeded.
            _notificationSound.PlayPing();
            dialog.ShowResult(Wording.Apply(BuildResultSummary(plan, result, autoSaveName, device.Profile.DisplayName)));
        }
        finally
        {
            // Runs on every exit path, including the cancel and backup-failure returns, so the
            // stall hint stops updating.
            phaseTimer.Stop();
        }
    }

    /// <summary>
    /// Reads the current settings on each call. With no configured path, it uses a BELTELIX\Backup
    /// folder under the user's Documents.
    /// </summary>
    private string ResolveBackupDestination()
    {
        var settings = _settings.Current;
        return settings.BackupDestinationPath
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BELTELIX", "Backup");
    }

    /// <summary>
    /// Builds paragraphs joined by blank lines, in this order: outcome, failures, playlist error,
    /// skipped files, backup name, then the disconnect tip.
    /// </summary>
    private static string BuildResultSummary(NameTidyPlan plan, NameTidyResult result, string? backupName, string unitName)
    {
        var lines = new List<string>();
        // A disconnect part-way replaces the "Done" line entirely, so the rename counts are not
        // reported in that case.
        if (result.UnitGone)
        {
            lines.Add($"Your {unitName} was disconnected part-way through, so only some names were changed. Reconnect it and run Clean-up File Names again; what is already done stays done.");
        }
        else
        {
            // Example: Renamed 1 and ScriptsUpdated 2 gives "Done. 1 file name cleaned up, 2
            // SolraNex scripts updated to match."
            var done = $"Done. {result.Renamed:N0} file name{(result.Renamed == 1 ? "" : "s")} cleaned up";
            if (result.ScriptsUpdated > 0)
            {
                done += $", {result.ScriptsUpdated:N0} SolraNex script{(result.ScriptsUpdated == 1 ? "" : "s")} updated to match";
            }
            if (result.PlaylistEntriesUpdated > 0)
            {
                done += $", {result.PlaylistEntriesUpdated:N0} playlist entr{(result.PlaylistEntriesUpdated == 1 ? "y" : "ies")} updated";
            }
            lines.Add(done + ".");
        }

        if (result.Failures.Count > 0)
        {
            var sample = string.Join("; ", result.Failures.Take(3));
            // Example: 5 failures list the first three, then " and 2 more".
            var more = result.Failures.Count > 3 ? $" and {result.Failures.Count - 3:N0} more" : "";
            lines.Add($"{result.Failures.Count:N0} item{(result.Failures.Count == 1 ? "" : "s")} couldn't be changed: {sample}{more}. Run Clean-up File Names again to retry.");
        }

        if (result.PlaylistError is not null)
        {
            lines.Add($"The sounds were renamed, but the playlist couldn't be updated ({result.PlaylistError}). Open Current Playlist, use Auto Build, then Save.");
        }

        if (plan.Skipped.Count > 0)
        {
            lines.Add($"{plan.Skipped.Count:N0} file{(plan.Skipped.Count == 1 ? " was" : "s were")} left as {(plan.Skipped.Count == 1 ? "it was" : "they were")} because the cleaned-up name would match another file in the same folder.");
        }
        if (backupName is not null)
        {
            lines.Add($"Your sounds were saved first as the loadout \"{backupName}\" on the Backup screen.");
        }
        // Appended unconditionally, so it is always the final paragraph.
        lines.Add(AfterDisconnectTip);

        return string.Join("\n\n", lines);
    }
}
