/*
 * Decides whether the remote is in firmware upgrade mode by finding its bootloader HID device and
 * asking it for its version, blocking the calling thread until the request completes.
 */
using SelsaRa.App.Utils.RemoteFirmware;

namespace SelsaRa.App.Services;

public sealed partial class RemoteUpdateCoordinator
{
    /// <summary>True when the remote's bootloader answers the Version request.</summary>
    private static bool ProbeRemoteBootloader()
    {
        var device = RemoteBootloaderDevice.Find();
        if (device is null)
        {
            return false;
        }

        try
        {
            using var link = new RemoteHidLink(device);
            // Blocks on the request; any non-null version counts as an answer.
            return new BootloaderSession(link).ReadVersionAsync(CancellationToken.None).GetAwaiter().GetResult() is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }
}
