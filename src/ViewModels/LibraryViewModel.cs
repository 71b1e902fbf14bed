/*
 * Runs two checks of the connected unit's sounds and converts the files one of them finds. The
 * problem scan fetches the checksum catalog, has the integrity service compare the unit against
 * it, and offers to copy the report. It can be cancelled through a token source that exists only
 * while it runs. The incompatible-files check fills IncompatibleFiles on a background thread, and
 * conversion then works through that list under the device work gate. Converted entries are
 * removed as it goes, and detection is told which files were written. The busy flags and
 * HasIncompatibleFiles decide which commands are enabled.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

/// <summary>
/// The Library page: checks the unit's sounds against the checksum catalog ("Scan for problems"),
/// and finds and converts the files the unit can't play. The scan state is mirrored in the main window.
/// </summary>
public partial class LibraryViewModel : ViewModelBase
{
    private readonly IDeviceDetectionService _deviceDetection;
    private readonly ISoundChecksumCatalogService _catalog;
    private readonly ISoundIntegrityService _integrity;
    private readonly IAudioConversionService _conversion;
    private readonly IDiagnosticsService _diagnostics;
    private readonly IInputDialogService _dialogs;
    private readonly IDeviceWorkGate _workGate;
    /// <summary>
    /// Set only while a scan runs. CancelScan reads it, and the scan's finally block disposes it
    /// and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;

    public LibraryViewModel(
        IDeviceDetectionService deviceDetection,
        ISoundChecksumCatalogService catalog,
        ISoundIntegrityService integrity,
        IAudioConversionService conversion,
        IDiagnosticsService diagnostics,
        IInputDialogService dialogs,
        IDeviceWorkGate workGate)
    {
        _deviceDetection = deviceDetection;
        _catalog = catalog;
        _integrity = integrity;
        _conversion = conversion;
        _diagnostics = diagnostics;
        _dialogs = dialogs;
        _workGate = workGate;
        // The handler is posted to the UI thread because the list and flag are bound. Clearing
        // them on disconnect also disables conversion through HasIncompatibleFiles.
        _deviceDetection.DeviceDisconnected += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            IncompatibleFiles.Clear();
            HasIncompatibleFiles = false;
        });
    }

    /// <summary>Full paths of the unit's files found by the last incompatible-files check.</summary>
    public ObservableCollection<string> IncompatibleFiles { get; } = [];

    /// <summary>
    /// Re-queries both scan commands so that Scan and Cancel are enabled in turn, never both at
    /// once.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanForProblemsCommand), nameof(CancelScanCommand))]
    private bool _isScanningForProblems;

    /// <summary>
    /// Conversion also raises this flag, so neither the check nor the conversion can start while
    /// the other runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckIncompatibleFilesCommand), nameof(ConvertIncompatibleFilesCommand))]
    private bool _isCheckingIncompatibleFiles;

    [ObservableProperty]
    private string? _incompatibleFilesStatusText;

    [ObservableProperty]
    private int _incompatibleFilesProgressPercent;

    [ObservableProperty]
    private string _scanStatusText = "";

    [ObservableProperty]
    private int _scanProgressPercent;

    [ObservableProperty]
    private string _scanSummary = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConvertIncompatibleFilesCommand))]
    private bool _hasIncompatibleFiles;

    private bool CanScan() => !IsScanningForProblems;

    private bool CanCancelScan() => IsScanningForProblems;

    private bool CanCheck() => !IsCheckingIncompatibleFiles;

    /// <summary>
    /// Conversion needs both an idle check and a non-empty list from the last check.
    /// </summary>
    private bool CanConvert() => !IsCheckingIncompatibleFiles && HasIncompatibleFiles;

    /// <summary>
    /// Callers stop when this returns null. The alert has already told the user why.
    /// </summary>
    private async Task<ConnectedDevice?> RequireDeviceAsync()
    {
        var device = _deviceDetection.CurrentDevice;
        if (device is null)
        {
            await _dialogs.ShowAlertAsync("No unit connected", "Connect your unit first.");
        }
        return device;
    }

    /// <summary>Compares every sound on the unit with the checksum catalog and shows the report.</summary>
    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanForProblemsAsync()
    {
        var device = await RequireDeviceAsync();
        if (device is null)
        {
            return;
        }

        // The cache is dropped so the check reads the unit's current sound list.
        device.InvalidateSoundListCache();
        IsScanningForProblems = true;
        // The token source is created before the try so the finally block can always dispose it.
        _scanCancellation = new CancellationTokenSource();
        ScanProgressPercent = 0;
        ScanStatusText = "Fetching the sound list…";
        SoundIntegrityReport report;
        try
        {
            var catalog = await _catalog.FetchAsync(_scanCancellation.Token);
            // Progress<T> captures the UI context when it is constructed, so these callbacks
            // update the bound text on the UI thread.
            report = await _integrity.CheckAsync(device, catalog, new Progress<SoundCheckProgress>(p =>
            {
                ScanProgressPercent = p.PercentComplete;
                ScanStatusText = p.StatusText;
            }), _scanCancellation.Token);
        }
        catch (HttpRequestException ex)
        {
            // A catalog or network failure leaves report unassigned, so the method returns here
            // with the message shown.
            ScanStatusText = "The sound list couldn't be fetched: " + ex.Message;
            return;
        }
        catch (OperationCanceledException)
        {
            ScanStatusText = "The check was cancelled.";
            return;
        }
        finally
        {
            // This runs after success, failure and cancellation alike, so the busy flag always
            // clears. Exceptions other than the two caught above still propagate after it.
            _scanCancellation.Dispose();
            _scanCancellation = null;
            IsScanningForProblems = false;
        }

        ScanStatusText = "";
        ScanSummary = report.BuildSummary();
        // The report text is built only when the user chooses "Copy report".
        if (await _dialogs.ShowConfirmAsync("Sound file check", ScanSummary, "Copy report"))
        {
            await _diagnostics.CopyTextAsync(report.BuildReportText(device.Profile.DisplayName, DiagnosticsReport.AppVersion()));
        }
    }

    /// <summary>
    /// The null check covers a click that arrives after the token source is cleared.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelScan))]
    private void CancelScan() => _scanCancellation?.Cancel();

    /// <summary>Lists the unit's sound files it can't play as they are.</summary>
    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckIncompatibleFilesAsync()
    {
        var device = await RequireDeviceAsync();
        if (device is null)
        {
            return;
        }

        device.InvalidateSoundListCache();
        IsCheckingIncompatibleFiles = true;
        IncompatibleFilesProgressPercent = 0;
        IncompatibleFilesStatusText = "Looking for files your unit can't play…";
        try
        {
            // The file scan runs on the thread pool. The list is updated after the await, back on
            // the caller's context.
            var files = await Task.Run(() => device.ScanIncompatibleFiles());
            // Clearing happens only after a successful scan, so a throwing scan leaves the
            // previous list in place.
            IncompatibleFiles.Clear();
            foreach (var file in files)
            {
                IncompatibleFiles.Add(file);
            }
            // For example, three files gives "3 file(s) on your unit need converting…" and enables
            // conversion.
            HasIncompatibleFiles = files.Count > 0;
            IncompatibleFilesStatusText = files.Count == 0
                ? "Every sound file on your unit plays as it is."
                : $"{files.Count} file(s) on your unit need converting before it can play them.";
        }
        finally
        {
            IsCheckingIncompatibleFiles = false;
        }
    }

    /// <summary>Converts the listed files in place and tells detection which files changed.</summary>
    [RelayCommand(CanExecute = nameof(CanConvert))]
    private async Task ConvertIncompatibleFilesAsync()
    {
        // TryAcquire returns null while another operation holds the gate. The using statement
        // disposes the lease when the method exits.
        using var lease = _workGate.TryAcquire("converting files on your unit");
        if (lease is null)
        {
            await _dialogs.ShowAlertAsync(
                "Please wait",
                $"Please wait for {_workGate.Reason ?? "the current operation"} to finish, then try again.");
            return;
        }

        IsCheckingIncompatibleFiles = true;
        // A snapshot is taken because converted entries are removed from IncompatibleFiles inside
        // the loop.
        var files = IncompatibleFiles.ToList();
        var converted = new List<string>();
        var failures = new List<string>();
        try
        {
            for (var i = 0; i < files.Count; i++)
            {
                // With four files, the progress reads 0, 25, 50 and 75. It is reset to 0
                // afterwards rather than reaching 100. An empty list skips the loop, so there is
                // no division by zero.
                IncompatibleFilesProgressPercent = i * 100 / files.Count;
                IncompatibleFilesStatusText = $"Converting {i + 1} of {files.Count}: {Path.GetFileName(files[i])}";
                var result = await _conversion.ConvertAsync(files[i], backUpOriginal: false);
                // A result counts as converted only when it succeeded and also has an output path.
                // Anything else is recorded as a failure.
                if (result is { Succeeded: true, OutputPath: { } output })
                {
                    converted.Add(output);
                    IncompatibleFiles.Remove(files[i]);
                }
                else
                {
                    failures.Add($"{Path.GetFileName(files[i])} ({result.ErrorMessage})");
                }
            }
        }
        finally
        {
            // This is in finally so files converted before an exception are still reported to
            // detection.
            if (converted.Count > 0)
            {
                _deviceDetection.NotifyFilesConverted(converted);
            }
            HasIncompatibleFiles = IncompatibleFiles.Count > 0;
            IncompatibleFilesProgressPercent = 0;
            IsCheckingIncompatibleFiles = false;
        }

        // At most five failures are named, for example "Converted 2 file(s); 7 couldn't be
        // converted: a.wav (reason), …" with five names listed.
        IncompatibleFilesStatusText = failures.Count == 0
            ? $"Converted {converted.Count} file(s)."
            : $"Converted {converted.Count} file(s); {failures.Count} couldn't be converted: {string.Join(", ", failures.Take(5))}";
    }
}
