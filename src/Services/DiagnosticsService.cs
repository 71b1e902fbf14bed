/*
 * Builds a plain-text diagnostics report, copies text to the desktop clipboard and opens the error
 * log's folder. BuildReportAsync takes the current device, the last heal summary and the UI scale,
 * then builds the report, including the device health scan, on a thread-pool thread.
 * GatherDeviceHealth runs four guarded scans, each in its own try block, so an I/O or access error
 * in one leaves only that field null. CopyTextAsync and OpenLogFolder report failure through their
 * return values rather than by throwing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using SelsaRa.App.Utils;
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

/// <summary>
/// Implements <see cref="IDiagnosticsService"/>: gathers the diagnostics summary
/// (see <see cref="DiagnosticsReport"/>), writes it to the clipboard, and opens the error
/// log's own folder in the OS file manager.
/// </summary>
public sealed class DiagnosticsService : IDiagnosticsService
{
    private readonly ISettingsService settings;
    private readonly IDeviceDetectionService detection;
    private readonly IPlaylistService playlistService;

    public DiagnosticsService(
        ISettingsService settings,
        IDeviceDetectionService detection,
        IPlaylistService playlistService)
    {
        this.settings = settings;
        this.detection = detection;
        this.playlistService = playlistService;
    }

    public Task<string> BuildReportAsync()
    {
        // These are read here, before Task.Run, so the background build uses the values as they
        // were when the report was requested.
        var device = detection.CurrentDevice;
        var lastHeal = detection.LastHealSummary;
        double uiScale = settings.Current.UiScale;
        return Task.Run(() => DiagnosticsReport.Build(
            appVersion: DiagnosticsReport.AppVersion(),
            osDescription: RuntimeInformation.OSDescription,
            runtimeDescription: $"{RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture})",
            uiScale: uiScale,
            device: device is null ? null : GatherDeviceHealth(device, lastHeal),
            errorLogPath: ErrorLog.FilePath,
            DateTime.Now,
            8000,
            SoundCheckLog.FilePath));
    }

    /// <summary>
    /// Best-effort - each section degrades to "couldn't read this section" (null) on an I/O or
    /// access error rather than aborting whatever the others could've reported.
    /// </summary>
    private DeviceHealth GatherDeviceHealth(ConnectedDevice device, DeviceHealSummary? heal)
    {
        DeviceUsageSnapshot? usage = null;
        string? usageError = null;
        try
        {
            usage = device.ScanUsage();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the usage scan keeps its error text. The other guarded scans just leave their
            // field null.
            usageError = ex.Message;
        }

        int? missingReferencedFiles = null;
        bool? playlistFound = null;
        try
        {
            // If Load throws, both playlist fields stay null together, which keeps "playlist
            // missing" apart from "couldn't read".
            var load = playlistService.Load(device);
            playlistFound = load.FileExists;
            missingReferencedFiles = load.UnresolvedFileNames.Count;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        int? incompatibleCount = null;
        try
        {
            incompatibleCount = device.ScanIncompatibleFiles().Count;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        FragmentationSummary? fragmentation = null;
        try
        {
            fragmentation = FileFragmentation.Scan(device.EnumerateSoundFiles());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // The dirty-flag query, unit index inspection and card check are not wrapped in a try. An
        // exception from any of them leaves GatherDeviceHealth and ends up in the task returned by
        // BuildReportAsync.
        return new DeviceHealth(
            Model: device.Profile.DisplayName,
            VolumeLabel: device.VolumeLabel,
            MaxFiles: device.Profile.CapacityLimits.MaxFiles,
            Usage: usage,
            UsageError: usageError,
            PlaylistExists: playlistFound,
            UnresolvedPlaylistEntries: missingReferencedFiles,
            IncompatibleFiles: incompatibleCount,
            Heal: heal,
            VolumeDirtyFlag.Query(device.Drive.Name),
            UnitIndexInspector.Inspect(device),
            CardCheck.Check(device),
            fragmentation);
    }

    public async Task<bool> CopyTextAsync(string text)
    {
        try
        {
            // The clipboard is reached through the main window's TopLevel. Without a classic
            // desktop lifetime or a main window, the chain yields null and the method returns
            // false.
            var clipboard = TopLevel.GetTopLevel(
                (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow)?.Clipboard;
            if (clipboard is null)
                return false;

            await clipboard.SetTextAsync(text);
            return true;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Copy diagnostics", ex);
            return false;
        }
    }

    public string? OpenLogFolder()
    {
        try
        {
            string? folder = Path.GetDirectoryName(ErrorLog.FilePath);
            // Creating the folder, which does nothing if it already exists, gives the shell a real
            // path to open even before any error has been logged.
            Directory.CreateDirectory(folder!);
            // With shell execute, the OS opens the folder path with its default handler. The
            // returned Process, which may be null, is disposed at once.
            using var _ = Process.Start(new ProcessStartInfo(folder!) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Null means success; a non-null string is the message to show the user.
            return $"The log folder couldn't be opened: {ex.Message}";
        }
    }
}
