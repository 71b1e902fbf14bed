using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

// Watches for a newly plugged-in legacy Beltelix unit so the UI can offer the legacy import. It only looks
// at drives that are NOT the currently connected programming-capable device, and it reads the volume
// label of each drive on every poll.
public sealed class LegacyUnitDetectionService : ILegacyUnitDetectionService, IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly IDeviceDetectionService deviceDetection;

    private CancellationTokenSource? cancellationTokenSource;
    private Task? pollingTask;
    private string? lastSeenDriveKey;
    private string? notedUnitKey;

    public LegacyUnitDetectionService(IDeviceDetectionService deviceDetection)
    {
        this.deviceDetection = deviceDetection;
    }

    public event EventHandler<LegacyUnitScan>? LegacyUnitDetected;

    public event EventHandler? LegacyUnitRemoved;

    public LegacyUnitScan? CurrentUnit { get; private set; }

    // Starts background drive polling. Calling Start twice while already running is a no-op.
    public void Start()
    {
        if (pollingTask != null)
        {
            return;
        }

        cancellationTokenSource = new CancellationTokenSource();
        // The token is taken here: a Stop right after Start clears the field before the pool thread runs.
        var token = cancellationTokenSource.Token;
        pollingTask = Task.Run(() => PollLoopAsync(token));
    }

    // Stops background drive polling. Calling Stop when polling is not running is a no-op.
    public void Stop()
    {
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();
        cancellationTokenSource = null;
        // Clearing pollingTask lets a later Start begin a fresh loop.
        pollingTask = null;
    }

    private async Task PollLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            // The do-while polls once at once, then on every tick until cancelled.
            do
            {
                try
                {
                    Poll();
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A drive mid-mount or briefly unreadable is expected while scanning; retry on the next tick.
                    ErrorLog.Write("Legacy unit poll", exception);
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // Polling stopped.
        }
    }

    private void Poll()
    {
        var deviceRoot = deviceDetection.CurrentDevice?.Drive.Name;

        // A candidate is any other drive whose volume label matches a known legacy unit.
        var candidateDrives = Array.Empty<DriveInfo>();
        // Drives are listed only while a programming-capable device is connected. With none, no
        // candidate is found, which clears notedUnitKey and reports removal of any unit seen
        // earlier.
        if (deviceRoot != null)
        {
            candidateDrives = DriveInfo.GetDrives();
        }

        string? driveKey = null;
        LegacyUnitProfile? profile = null;
        string? rootPath = null;
        foreach (var drive in candidateDrives)
        {
            if (string.Equals(drive.Name, deviceRoot, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // VolumeLabel is read only after IsReady, since reading it from a drive that is not
            // ready throws.
            if (!drive.IsReady)
            {
                continue;
            }

            // On Linux the volume label is the mount path, so the mount folder's own name stands in for it.
            if (!LegacyUnitCatalog.TryMatch(OperatingSystem.IsLinux() ? Path.GetFileName(Path.TrimEndingDirectorySeparator(drive.VolumeLabel)) : drive.VolumeLabel, out var matchedProfile))
            {
                continue;
            }

            driveKey = drive.Name + "|" + drive.VolumeLabel;
            profile = matchedProfile;
            rootPath = drive.RootDirectory.FullName;
            // Only the first matching drive, in GetDrives order, is considered on each poll.
            break;
        }

        if (driveKey == null)
        {
            // Clearing this lets a drive that was noted as empty be scanned again once it is
            // plugged back in.
            notedUnitKey = null;

            if (lastSeenDriveKey != null)
            {
                lastSeenDriveKey = null;
                CurrentUnit = null;
                Trace("Legacy unit removed.");
                LegacyUnitRemoved?.Invoke(this, EventArgs.Empty);
            }
            return;
        }

        // lastSeenDriveKey stops a reported unit from being reported again, and notedUnitKey stops
        // an empty match from being rescanned. Because the key joins drive name and label, as
        // "E:\|LABEL", a relabelled drive counts as a new unit.
        if (driveKey == lastSeenDriveKey || driveKey == notedUnitKey)
        {
            return;
        }

        var scan = LegacyUnitScanner.Scan(rootPath!, profile!);
        if (scan == null)
        {
            // The label matched but the expected storage point is missing or empty; do not record or
            // offer it. Note the drive through notedUnitKey instead, so the read does not repeat on every
            // tick while it stays plugged in.
            notedUnitKey = driveKey;
            Trace($"Volume matched legacy label '{profile!.Label}' but has no numbered sounds at its storage point; not offered.");
            return;
        }

        lastSeenDriveKey = driveKey;
        CurrentUnit = scan;
        Trace($"Legacy unit detected: {scan.Profile.Label} at {scan.DriveRoot}; " +
            $"{scan.Files.Count} files; {(scan.Categories != null ? $"categories file with {scan.Categories.Categories.Count} categories." : "no categories file.")}");
        // Both events and CurrentUnit are set on the polling thread-pool thread, so UI handlers
        // must marshal to the UI thread themselves.
        LegacyUnitDetected?.Invoke(this, scan);
    }

    private static void Trace(string message)
    {
        if (ExtendedLogging.Enabled)
        {
            // Trace output goes through the error log, wrapped in an exception, and only when
            // extended logging is enabled.
            ErrorLog.Write("Legacy import", new InvalidOperationException(message));
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
