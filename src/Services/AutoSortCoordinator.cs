/*
 * Runs one Auto Sort from start to finish. It checks that a unit is connected, that nothing else
 * is busy or unsaved, and that the device work gate can be reserved. It then loads the library,
 * asks for a sort mode, optionally fetches the checksum catalog and builds the plan on the thread
 * pool. After the user confirms the summary, it executes the plan with device polling paused and
 * reports what moved. Every early exit shows an alert, and any unexpected exception is logged and
 * shown rather than thrown.
 */
using System.Net.Http;
using System.Text.Json;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;
using SelsaRa.App.ViewModels;

namespace SelsaRa.App.Services;

/// <summary>
/// Runs Auto Sort (Ctrl+F9): loads the BELTELIX sound library and, when it can be had, the checksum
/// catalog; builds the plan, shows it for confirmation, moves the files and reports.
/// </summary>
public sealed class AutoSortCoordinator
{
    private const string Title = "Auto Sort";

    private readonly MainWindowViewModel _host;
    private readonly MenuBuilderViewModel _menuBuilder;
    private readonly SolraNexEditorViewModel _solraNex;
    private readonly IDeviceDetectionService _deviceDetection;
    private readonly IAutoSortService _autoSort;
    private readonly ISoundChecksumCatalogService _checksums;
    private readonly IDeviceWorkGate _workGate;
    private readonly IInputDialogService _dialogs;
    /// <summary>
    /// Set for the whole run, so a second Ctrl+F9 while a run (or its dialogs) is open returns at
    /// once; it is cleared in the finally.
    /// </summary>
    private bool _isRunning;

    public AutoSortCoordinator(
        MainWindowViewModel host,
        MenuBuilderViewModel menuBuilder,
        SolraNexEditorViewModel solraNex,
        IDeviceDetectionService deviceDetection,
        IAutoSortService autoSort,
        ISoundChecksumCatalogService checksums,
        IDeviceWorkGate workGate,
        IInputDialogService dialogs)
    {
        _host = host;
        _menuBuilder = menuBuilder;
        _solraNex = solraNex;
        _deviceDetection = deviceDetection;
        _autoSort = autoSort;
        _checksums = checksums;
        _workGate = workGate;
        _dialogs = dialogs;
    }

    public async Task RunAsync()
    {
        if (_isRunning) return;
        _isRunning = true;
        try
        {
            var device = _deviceDetection.CurrentDevice;
            if (device is null)
            {
                await _dialogs.ShowAlertAsync(Title, "Connect your unit first.");
                return;
            }
            if (_host.IsBackupOrRestoreInProgress || _host.IsSavingInProgress || _menuBuilder.IsBusy)
            {
                await _dialogs.ShowAlertAsync(Title, "Another operation is still in progress. Wait for it to finish, then try again.");
                return;
            }
            if (_menuBuilder.IsDirty || _solraNex.IsDirty)
            {
                // When both editors are dirty, only Current Playlist is named.
                await _dialogs.ShowAlertAsync(Title,
                    $"You have unsaved changes in {(_menuBuilder.IsDirty ? "Current Playlist" : "SOLRANEX")}. Save or discard them first, then sort.");
                return;
            }
            // The reservation is held until RunAsync returns, covering the plan, the moves and the
            // report; null means another operation owns the gate.
            using var reservation = _workGate.TryAcquire("sorting the sounds");
            if (reservation is null)
            {
                await _dialogs.ShowAlertAsync(Title, $"Please wait for {_workGate.Reason ?? "the current operation"} to finish, then try again.");
                return;
            }

            var library = await _autoSort.LoadLibraryAsync();
            if (library.ErrorMessage is not null)
            {
                await _dialogs.ShowAlertAsync(Title, library.ErrorMessage);
                return;
            }

            // The options are enum member names, because the chosen string is parsed back with
            // Enum.Parse below; null means the dialog was dismissed.
            var mode = await _dialogs.ShowChoiceDialogAsync(Title, "Sort the sounds into folders by:", [nameof(AutoSortMode.Species), nameof(AutoSortMode.Producer)]);
            if (mode is null) return;

            // The checksums only help place renamed files; without them the sort goes by name alone.
            SoundChecksumCatalog? checksums = null;
            try
            {
                // Only network, timeout and JSON errors are absorbed here; any other exception
                // reaches the outer catch and ends the run.
                checksums = await _checksums.FetchAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
            }

            var plan = await Task.Run(() => _autoSort.BuildPlan(device, library.Entries, Enum.Parse<AutoSortMode>(mode), checksums));
            // With no moves, the user is told why and no confirmation is asked.
            if (plan.Moves.Count == 0)
            {
                await _dialogs.ShowAlertAsync(Title, $"Nothing to move: {plan.AlreadyInPlaceCount:N0} sound files are already in place and {plan.UnresolvedFiles.Count:N0} weren't recognised.");
                return;
            }

            var summary =
                $"{plan.Moves.Count:N0} of {plan.TotalSoundFiles:N0} sound files will move ({plan.FoldersToCreate.Count:N0} new folders). " +
                $"{plan.AlreadyInPlaceCount:N0} are already in place, {plan.UnresolvedFiles.Count:N0} weren't recognised and stay where they are" +
                (plan.AmbiguousCount > 0 ? $", {plan.AmbiguousCount:N0} matched more than one library entry" : string.Empty) + "." +
                (plan.FuzzyMatches.Count + plan.ChecksumMatches.Count > 0
                    ? $" {plan.FuzzyMatches.Count:N0} were matched by a similar name and {plan.ChecksumMatches.Count:N0} by their content."
                    : string.Empty) +
                $"\n\nLibrary: {library.SourceDescription}. PlayList.txt is rebuilt afterwards.";
            if (!await _dialogs.ShowConfirmAsync(Title, summary, "Sort")) return;

            AutoSortResult result;
            // Polling is paused while files move, and restarted in the finally even if Execute
            // throws. Stop keeps CurrentDevice, so the restart reports only a real change of unit.
            _deviceDetection.Stop();
            try
            {
                result = await Task.Run(() => _autoSort.Execute(device, plan));
            }
            finally
            {
                _deviceDetection.Start();
            }
            // Raised after polling resumes, so listeners reload the moved files and the rebuilt
            // playlist.
            _deviceDetection.NotifyDeviceContentChanged();

            var report = $"{result.FilesMoved:N0} sound files moved, {result.FoldersRemoved:N0} empty folders removed.";
            // At most the first 10 failure lines are listed, keeping the alert short; the count
            // still gives the total.
            if (result.Failures.Count > 0)
                report += $"\n\n{result.Failures.Count:N0} couldn't be moved:\n" + string.Join("\n", result.Failures.Take(10));
            report += result.PlaylistRebuilt ? "\n\nPlayList.txt was rebuilt." : $"\n\nPlayList.txt couldn't be rebuilt: {result.PlaylistError}";
            await _dialogs.ShowAlertAsync(Title, report);
        }
        catch (Exception ex)
        {
            // Failures anywhere in the run, including dialog errors, end here and are both logged
            // and shown.
            ErrorLog.Write(Title, ex);
            await _dialogs.ShowAlertAsync(Title, $"Auto Sort stopped unexpectedly: {ex.Message}");
        }
        finally
        {
            _isRunning = false;
        }
    }
}
