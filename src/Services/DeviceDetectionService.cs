using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

// Polls the drive list for an X360/X48 card (DeviceProfileCatalog.TryMatch on the volume label; on
// Linux the label is the mount path, so a card mounted at /media/X360 matches). On connect it runs
// the self-heal pass, fills LastHealSummary and then raises DeviceConnected. Events are raised on
// the polling thread-pool thread.
public sealed class DeviceDetectionService : IDeviceDetectionService, IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly IPlaylistService playlistService;

    private readonly object pollGate = new();

    private CancellationTokenSource? cancellationTokenSource;
    private Task? pollingTask;

    public DeviceDetectionService(IPlaylistService playlistService)
    {
        this.playlistService = playlistService;
    }

    public ConnectedDevice? CurrentDevice { get; private set; }

    public DeviceHealSummary? LastHealSummary { get; private set; }

    public event EventHandler<DeviceConnectedEventArgs>? DeviceConnected;

    public event EventHandler? DeviceDisconnected;

    public event EventHandler? DeviceContentChanged;

    public event EventHandler<FilesConvertedEventArgs>? FilesConverted;

    public void NotifyDeviceContentChanged() => DeviceContentChanged?.Invoke(this, EventArgs.Empty);

    public void NotifyFilesConverted(IReadOnlyList<string> convertedFilePaths) =>
        FilesConverted?.Invoke(this, new FilesConvertedEventArgs());

    // Starts background polling; a no-op while already running.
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

    // Stops background polling; a no-op when not running. CurrentDevice is kept, so a later Start
    // reports only what changed meanwhile.
    public void Stop()
    {
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();
        cancellationTokenSource = null;
        pollingTask = null;
    }

    private async Task PollLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            do
            {
                try
                {
                    // A loop stopped while polling may still be finishing its poll when a new loop
                    // starts, so one poll runs at a time.
                    lock (pollGate)
                    {
                        Poll();
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    ErrorLog.Write("Device poll", exception);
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
        var current = CurrentDevice;
        DriveInfo? found = null;
        DeviceProfile? profile = null;
        // The last match wins: drives are listed in mount order on Linux, so a unit plugged in next
        // to another one is the one shown.
        foreach (var drive in DriveInfo.GetDrives().Reverse())
        {
            // Pseudo file systems (proc, sysfs, ...) never carry a model's label, so the match
            // itself leaves them out.
            if (DeviceProfileCatalog.TryMatch(drive, out var matched))
            {
                found = drive;
                profile = matched;
                break;
            }
        }

        if (current != null && (found == null || !string.Equals(found.Name, current.Drive.Name, StringComparison.Ordinal)))
        {
            CurrentDevice = null;
            LastHealSummary = null;
            DeviceDisconnected?.Invoke(this, EventArgs.Empty);
            current = null;
        }

        if (current == null && found != null)
        {
            var device = new ConnectedDevice(found, profile!);
            LastHealSummary = Heal(device);
            CurrentDevice = device;
            DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(device));
        }
    }

    // The self-heal pass on connect: puts the playlist back from the local copy when the card has
    // none, drops playlist entries the unit can't play or can't find, repairs an incomplete
    // OrderedList.txt, and refreshes the local copy.
    private DeviceHealSummary Heal(ConnectedDevice device)
    {
        bool restored = false, droppedIncompatible = false, droppedUnresolved = false;
        try
        {
            restored = playlistService.TryRestoreFromLocalStash(device);
            var load = playlistService.Load(device);
            if (load.FileExists)
            {
                var roots = load.RootNodes.ToList();
                Drop(roots, device.SoundsPath, device, ref droppedIncompatible, ref droppedUnresolved);
                if (droppedIncompatible || droppedUnresolved)
                {
                    playlistService.Save(device, roots);
                }

                playlistService.StashLocalCopy(device);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Device heal", ex);
        }

        var repairedOrderedList = OrderedListRepair.RepairIfIncomplete(device);
        return new DeviceHealSummary(
            PlaylistExists: File.Exists(device.PlaylistPath),
            RestoredPlaylistFromStash: restored,
            RenamedFilesOrFolders: false,
            DroppedIncompatibleEntries: droppedIncompatible,
            DroppedUnresolvedEntries: droppedUnresolved,
            RepairedIncompleteOrderedList: repairedOrderedList);
    }

    private static void Drop(List<PlaylistNode> nodes, string folder, ConnectedDevice device, ref bool droppedIncompatible, ref bool droppedUnresolved)
    {
        for (var i = nodes.Count - 1; i >= 0; i--)
        {
            var node = nodes[i];
            var path = Path.Combine(folder, node.Name);
            if (node.IsUnresolved)
            {
                nodes.RemoveAt(i);
                droppedUnresolved = true;
            }
            else if (!node.IsDirectory && device.IsIncompatible(path))
            {
                nodes.RemoveAt(i);
                droppedIncompatible = true;
            }
            else
            {
                Drop(node.Children, path, device, ref droppedIncompatible, ref droppedUnresolved);
            }
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
