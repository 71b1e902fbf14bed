using System.Diagnostics;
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
/// Offers to import the sounds of a connected X360/X48 onto the connected unit, and runs the import through the playlist step.
///
/// Driven by <see cref="ILegacyUnitDetectionService"/>: a detected unit is remembered and offered as soon as nothing else is going on
/// and the app window is active. Each drive is offered only once while it stays plugged in.
/// </summary>
public sealed class LegacyImportCoordinator
{
    private const string RestartReminder =
        "After disconnecting your X360/X48, its green LED will start blinking. Wait until it stops, then power the unit off and back on "
        + "before syncing your TX2000. Don't power the unit off while the light is still blinking.";

    private readonly ILegacyUnitDetectionService _legacyDetection;
    private readonly IDeviceDetectionService _deviceDetection;
    private readonly ILegacyImportService _importService;
    private readonly IPlaylistService _playlistService;
    private readonly IDeviceWorkGate _workGate;
    private readonly INotificationSoundService _ping;
    private readonly ISettingsService _settings;

    private readonly MainWindowViewModel _host;
    private readonly MenuBuilderViewModel _menuBuilder;

    // The offer may have to wait (a save going on, the app window not active), so the pending offer is looked at again every few seconds.
    private DispatcherTimer? _retry;

    // The unit waiting to be offered.
    private LegacyUnitScan? _pendingUnit;

    // The drive root the last offer was made for, so the same mounting isn't offered twice.
    private string? _offeredRoot;

    // The last reason the offer was held back, so the wait is logged once rather than on every retry.
    private string? _loggedDeferral;

    // Set while an offer is on screen, so a retry doesn't open a second one.
    private bool _resolving;

    public LegacyImportCoordinator(
        ILegacyUnitDetectionService legacyDetection,
        IDeviceDetectionService deviceDetection,
        ILegacyImportService importService,
        IPlaylistService playlistService,
        IDeviceWorkGate workGate,
        INotificationSoundService ping,
        ISettingsService settings,
        MainWindowViewModel host,
        MenuBuilderViewModel menuBuilder)
    {
        _legacyDetection = legacyDetection;
        _deviceDetection = deviceDetection;
        _importService = importService;
        _playlistService = playlistService;
        _workGate = workGate;
        _ping = ping;
        _settings = settings;
        _host = host;
        _menuBuilder = menuBuilder;
    }

    public void Start()
    {
        _legacyDetection.LegacyUnitDetected += OnLegacyUnitDetected;
        _legacyDetection.LegacyUnitRemoved += OnLegacyUnitRemoved;
        _deviceDetection.DeviceConnected += OnDeviceConnected;

        _retry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _retry.Tick += (_, _) =>
        {
            if (_pendingUnit is not null)
            {
                _ = TryOfferAsync();
            }
        };
        _retry.Start();

        // A unit already on the bus when the app opens is offered by the next retry.
        var unit = _legacyDetection.CurrentUnit;
        if (unit is not null)
        {
            _pendingUnit = unit;
        }
    }

    /// <summary>Makes the pending offer if nothing is holding it back; otherwise leaves it for the next retry.</summary>
    private async Task TryOfferAsync()
    {
        if (_resolving)
        {
            return;
        }

        // _pendingUnit and _offeredRoot are only touched on the UI thread (events are posted there),
        // so these checks and the later writes don't race. A unit whose drive root already got an
        // offer is skipped until ClearOffer runs on removal, whatever the answer was.
        var unit = _pendingUnit;
        if (unit is null || string.Equals(_offeredRoot, unit.DriveRoot, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The first reason that applies wins, in this order; a null result means nothing in the
        // app is holding the unit.
        var waitReason = _deviceDetection.CurrentDevice is null ? "no X48/X360 connected"
            : _host.IsBackupOrRestoreInProgress ? "a backup or restore is running"
            : _host.IsSavingInProgress ? "a save is in progress"
            : _menuBuilder.IsBusy ? "Menu Builder is busy"
            : _workGate.IsHeld ? "the unit is in use by: " + (_workGate.Reason ?? "another operation")
            : null;

        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // The window check comes last so a busy unit is reported as the reason rather than focus;
        // a missing window also blocks the offer below even with no reason set.
        if (waitReason is null && (window is null || !window.IsActive))
        {
            waitReason = "the app window is not the active window";
        }

        // Logging only on a change of reason keeps the 3-second retry from writing the same line
        // each tick; resetting to null lets the same reason be logged again after it clears and
        // returns.
        if (waitReason != _loggedDeferral)
        {
            _loggedDeferral = waitReason;
            if (waitReason is not null && ExtendedLogging.Enabled)
            {
                ErrorLog.Write("Legacy import", new InvalidOperationException($"Offer for {unit.Profile.Label} is waiting: {waitReason}."));
            }
        }

        if (waitReason is not null || window is null)
        {
            return;
        }

        // Held across the whole awaited dialog, so a timer tick or a connect event during the
        // offer returns at once instead of opening a second dialog.
        _resolving = true;
        try
        {
            // Errors are caught here because callers discard the task; an exception escaping would
            // go unobserved and the offer would simply never finish.
            try
            {
                await OfferAsync(window, unit);
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Legacy import", ex);
            }
        }
        finally
        {
            _resolving = false;
        }
    }

    /// <summary>Asks whether the operator wants to import the unit's sounds, and if so runs the import.</summary>
    private async Task OfferAsync(Window window, LegacyUnitScan unit)
    {
        var device = _deviceDetection.CurrentDevice;
        if (device is null)
        {
            return;
        }

        var sourceLabel = unit.Profile.DisplayName;
        var targetName = device.Profile.DisplayName;

        // The plan is built from the scan alone; nothing on the target is read yet.
        var plan = LegacyImportPlanner.Plan(
            unit.Profile.Label, unit.Files, unit.Categories,
            preserveFileNames: _settings.Current.PreserveFileNamesOnCopy,
            recordsStartAtZero: unit.Profile.NumbersByListPosition);

        // The file system scan is blocking I/O, so it runs off the UI thread.
        var usage = await Task.Run(device.ScanUsage);

        // Which sounds are already on the unit decides whether this is a fresh run.
        var alreadyThere = await Task.Run(() => LegacyImportPresence.Find(plan, device.SoundsPath));

        // Everything already imported counts as done only if the playlist covers it too.
        var allImported = alreadyThere.Count == plan.TotalSounds && plan.TotalSounds > 0;
        if (allImported)
        {
            allImported = await Task.Run(() => LegacyPlaylistStep.IsUpToDate(_playlistService, device, plan));
        }

        var precheck = LegacyImportPreflight.Check(plan, usage.FileCount, device.Profile.CapacityLimits.MaxFiles,
            usage.FreeBytes, sourceLabel, targetName, alreadyThere);

        // Marked before the dialog opens, so declining, a blocking message or a failure all count
        // as the one offer for this mounting.
        _offeredRoot = unit.DriveRoot;

        var dialog = new LegacyImportDialog();
        // The dialog is shown without awaiting so the same window can move through question,
        // progress and result; the finally awaits it, so this method returns only once the
        // operator closes it.
        var shown = dialog.ShowDialog(window);

        try
        {
            if (allImported)
            {
                dialog.ShowResult(
                    $"Your {sourceLabel} has already been imported. All {plan.TotalSounds:N0} of its sounds are on your {targetName} " +
                    $"under \"{plan.ParentName}\", so there is nothing more to import.");
                return;
            }

            if (precheck.BlockingMessage is not null)
            {
                dialog.ShowResult(precheck.BlockingMessage);
                return;
            }

            var nestedFolderCount = plan.Folders.Count(f => f.Name is not null);
            var description = nestedFolderCount > 0
                ? $"We found {plan.TotalSounds:N0} sounds on your {sourceLabel}, sorted into {nestedFolderCount:N0} categories. " +
                $"Import them onto your {targetName}? They'll be added under a category called \"{plan.ParentName}\", " +
                $"with the same categories and order inside it."
                : $"We found {plan.TotalSounds:N0} sounds on your {sourceLabel}. Import them onto your {targetName}? " +
                $"They'll be added under a category called \"{plan.ParentName}\".";

            if (precheck.AlreadyThereCount > 0)
            {
                description += $" {precheck.AlreadyThereCount:N0} of them are already on your {targetName} from an earlier import, " +
                    $"so {precheck.SoundCount:N0} will be added.";
            }

            // EstimatedMinutes of 1 gives "minute", any other value, including 0, gives "minutes".
            var footer =
                $"This takes about {precheck.EstimatedMinutes:N0} minute{(precheck.EstimatedMinutes == 1 ? "" : "s")}" +
                (precheck.ConversionCount > 0
                    ? $", and {precheck.ConversionCount:N0} sounds will be converted so your {targetName} can play them"
                    : "") +
                $". Your {sourceLabel} isn't changed. Please keep both units connected until it finishes.";

            if (!await dialog.AskAsync($"Import from your {sourceLabel}?", description, footer))
            {
                return;
            }

            await RunImportAsync(dialog, device, unit, plan, precheck);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Legacy import", ex);
            dialog.ShowResult($"The import stopped unexpectedly: {ex.Message}");
        }
        finally
        {
            await shown;
        }
    }

    /// <summary>The save, work gate, import, progress and playlist section of a confirmed offer.</summary>
    private async Task RunImportAsync(
        LegacyImportDialog dialog,
        ConnectedDevice device,
        LegacyUnitScan unit,
        LegacyImportPlan plan,
        LegacyPreflightResult precheck)
    {
        var sourceLabel = unit.Profile.DisplayName;
        var targetName = device.Profile.DisplayName;

        // Unsaved playlist edits are saved first, so the playlist step doesn't work against stale content.
        if (_menuBuilder.IsDirty)
        {
            dialog.ShowProgress(null, "Getting ready…", "Saving your playlist changes first…", false);
            if (!await _menuBuilder.FlushPendingAutoSaveAsync())
            {
                dialog.ShowResult("Your unsaved playlist changes couldn't be saved, so the import didn't start and nothing was changed. " +
                    "Open Current Playlist, fix the problem and save, then plug the unit in again.");
                return;
            }
        }

        // Held until this method returns, covering the import, playlist step and report. A null
        // handle means another operation holds the unit and nothing has been changed yet.
        using var importHold = _workGate.TryAcquire($"an import from your {sourceLabel}");
        if (importHold is null)
        {
            dialog.ShowResult($"Please wait for {_workGate.Reason ?? "the current operation"} to finish, then plug the unit in again.");
            return;
        }

        dialog.ShowProgress(0, $"Importing from {unit.Profile.DisplayName}…", "Starting…", showCancel: true);

        var overall = Stopwatch.StartNew();
        // Restarted on every progress report, so it measures time since the last report; the stall
        // hint shows once this passes 20 seconds.
        var sinceLastReport = Stopwatch.StartNew();
        dialog.SetElapsed(TimeSpan.Zero);
        var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clock.Tick += (_, _) =>
        {
            dialog.SetElapsed(overall.Elapsed);

            if (sinceLastReport.Elapsed >= TimeSpan.FromSeconds(20))
            {
                dialog.ShowStallHint(dialog.IsCancelling
                    ? "Stopping as soon as the sound being read finishes. If your card is slow this can take a few minutes; your unit will be put back as it was."
                    : "Still working on this sound. A slow card or a long conversion can take a few minutes. Please keep waiting.");
            }
        };
        clock.Start();

        // Progress<T> captures the UI context it was created on, so these callbacks update the
        // dialog on the UI thread.
        var progress = new Progress<LegacyImportProgress>(p =>
        {
            sinceLastReport.Restart();

            // One-based position clamped to the total: with Done 12 of 12 it shows "12 of 12", not
            // 13; with Total 0 it shows 1.
            var position = Math.Min(p.Done + 1, Math.Max(1, p.Total));
            // FileFraction moves the bar within the current file: Done 3, fraction 0.5, Total 10
            // gives 35%.
            var overallPercent = p.Total == 0 ? 0 : (p.Done + p.FileFraction) / p.Total * 100;

            var label = p.Phase == LegacyImportPhase.Converting
                ? $"Converting \"{p.CurrentName}\" for your {device.Profile.DisplayName}…"
                : $"Copying \"{p.CurrentName}\"…";

            dialog.ShowProgress(overallPercent, $"Importing from {unit.Profile.DisplayName} — {position:N0} of {p.Total:N0}", label, showCancel: true);
        });

        // A failed playlist write is reported beside the import result rather than hiding it.
        LegacyPlaylistOutcome? playlist = null;
        string? playlistError = null;

        // The device watcher is stopped so it doesn't react to the import's own changes, and started again afterwards.
        _deviceDetection.Stop();

        LegacyImportResult result;
        try
        {
            result = await _importService.ImportAsync(unit, plan, device.SoundsPath, device.Profile.AudioSpec, progress, dialog.CancelToken);

            if (result.Succeeded)
            {
                dialog.ShowProgress(100, $"Importing from {sourceLabel}…", "Updating your playlist…", false);

                try
                {
                    // Only I/O and access errors are caught, so a playlist failure is reported
                    // beside a finished copy; any other exception goes to the outer handler in
                    // OfferAsync.
                    playlist = await Task.Run(() => LegacyPlaylistStep.Apply(_playlistService, device, result));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    ErrorLog.Write("Legacy import playlist", ex);
                    playlistError = ex.Message;
                }

                // Runs whether or not the playlist write failed, since the sounds folder has
                // changed either way.
                device.InvalidateSoundListCache();
            }
        }
        finally
        {
            clock.Stop();
            _deviceDetection.Start();
        }

        if (result.Succeeded)
        {
            // Raised only after the watcher is running again, so listeners see the new content.
            _deviceDetection.NotifyDeviceContentChanged();

            if (playlist?.Written == true)
            {
                // Only when a playlist was actually written; a null outcome or a caught error
                // leaves the sync state alone.
                _menuBuilder.MarkUnsyncedSave();
            }

            _ping.PlayPing();
        }

        dialog.ShowResult(BuildReport(result, plan, playlist, playlistError, sourceLabel, targetName));
    }

    /// <summary>The text shown when the import has finished, failed or been cancelled.</summary>
    private static string BuildReport(
        LegacyImportResult result,
        LegacyImportPlan plan,
        LegacyPlaylistOutcome? playlist,
        string? playlistError,
        string sourceLabel,
        string targetName)
    {
        if (!result.Succeeded)
        {
            var headline = result.Cancelled
                ? "The import was cancelled."
                : $"The import stopped: {result.Error ?? "something went wrong while copying"}.";
            // Without a rollback the parent folder may remain, so its name is given to help find
            // it.
            var cleanup = result.RolledBack
                ? $" Everything it had added was removed, so your {targetName} is as it was."
                : $" Some of what it had added couldn't be removed. Open Current Playlist or check the unit's Sounds folder for a \"{plan.ParentName}\" folder.";
            return headline + cleanup +
                (result.Cancelled ? string.Empty : $"\n\nYour {sourceLabel} wasn't changed. You can try again by plugging it in again.");
        }

        var paragraphs = new List<string>();

        // Counted from the folders actually written, not the plan, so skipped and failed files are
        // not included.
        var importedCount = result.Folders.Sum(f => f.FileNames.Count);
        paragraphs.Add($"Done. {importedCount:N0} sounds from your {sourceLabel} are on your {targetName} under \"{result.ParentName}\".");

        var details = new List<string>();
        if (result.Converted > 0)
        {
            details.Add($"{result.Converted:N0} converted");
        }

        if (result.AlreadyPresent > 0)
        {
            details.Add($"{result.AlreadyPresent:N0} were already there");
        }

        if (details.Count > 0)
        {
            paragraphs.Add(string.Join(", ", details) + ".");
        }

        var leftOut = new List<string>();
        if (result.ConversionFailures.Count > 0)
        {
            var failures = result.ConversionFailures;
            // At most five names are listed: 8 failures give five names and "and 3 more".
            var shownNames = string.Join(", ", failures.Take(5).Select(name => "\"" + name + "\""));
            var more = failures.Count > 5 ? $" and {failures.Count - 5:N0} more" : string.Empty;
            leftOut.Add($"{failures.Count:N0} couldn't be converted because they look damaged or are in a format that can't be read: " +
                $"{shownNames}{more}. They are still on your {sourceLabel}");
        }

        if (plan.SkippedUnsupported > 0)
        {
            leftOut.Add($"{plan.SkippedUnsupported:N0} were a file type your {targetName} can't play");
        }

        if (plan.SkippedUnnumbered > 0)
        {
            leftOut.Add($"{plan.SkippedUnnumbered:N0} had no sound number");
        }

        if (plan.MissingReferences > 0)
        {
            leftOut.Add($"{plan.MissingReferences:N0} category entries pointed at sounds that weren't on the unit");
        }

        if (leftOut.Count > 0)
        {
            paragraphs.Add("Left out: " + string.Join("; ", leftOut) + ".");
        }

        // The warning is shown only when the numbering differs and there are categories that could
        // be affected by it.
        if (plan.NumberingMismatch && plan.HasCategories)
        {
            paragraphs.Add($"Heads up: your {sourceLabel} numbers its sounds by their position in its list, and its numbering has gaps or unnumbered files. " +
                $"Its categories were followed by the number in each file's name, so a sound could be in a different category than it was on the {sourceLabel}. " +
                "Check the imported categories.");
        }

        // A write error outranks the outcome message, which outranks the default line, so only one
        // playlist paragraph appears.
        if (playlistError is not null)
        {
            paragraphs.Add($"Your sounds were copied, but the playlist couldn't be written ({playlistError}). Open Current Playlist, use Auto Build, then Save.");
        }
        else if (playlist?.Message is not null)
        {
            paragraphs.Add(playlist.Message);
        }
        else if (playlist?.Written == true)
        {
            paragraphs.Add(playlist.CreatedNew
                ? "A playlist was created with the imported categories at the end."
                : $"Your playlist now includes them, in the same order as on your {sourceLabel}.");
        }

        paragraphs.Add(RestartReminder);
        return string.Join("\n\n", paragraphs);
    }

    private void OnLegacyUnitDetected(object? sender, LegacyUnitScan unit)
    {
        // Detection events may come from another thread; posting keeps all state changes on the UI
        // thread. A newer detection replaces any unit still waiting.
        Dispatcher.UIThread.Post(() =>
        {
            _pendingUnit = unit;
            _ = TryOfferAsync();
        });
    }

    private void OnLegacyUnitRemoved(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(ClearOffer);
    }

    /// <summary>
    /// Clearing the root lets the same drive be offered again after it is plugged back in.
    /// </summary>
    private void ClearOffer()
    {
        _pendingUnit = null;
        _offeredRoot = null;
    }

    private void OnDeviceConnected(object? sender, DeviceConnectedEventArgs e)
    {
        // A newly connected target can remove the "no X48/X360 connected" hold, so the pending
        // offer is tried at once instead of waiting for the timer.
        Dispatcher.UIThread.Post(OfferAgain);
    }

    private void OfferAgain()
    {
        _ = TryOfferAsync();
    }
}
