/*
 * Contract for tracking the connected device. Start and Stop control monitoring, and events report
 * connection, disconnection, content changes and converted files.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public interface IDeviceDetectionService
{
    ConnectedDevice? CurrentDevice { get; }

    DeviceHealSummary? LastHealSummary { get; }

    event EventHandler<DeviceConnectedEventArgs>? DeviceConnected;

    event EventHandler? DeviceDisconnected;

    event EventHandler? DeviceContentChanged;

    /// <summary>
    /// Lets other code raise DeviceContentChanged; NotifyFilesConverted pairs the same way with
    /// FilesConverted.
    /// </summary>
    void NotifyDeviceContentChanged();

    event EventHandler<FilesConvertedEventArgs>? FilesConverted;

    void NotifyFilesConverted(IReadOnlyList<string> convertedFilePaths);

    void Start();

    void Stop();
}
