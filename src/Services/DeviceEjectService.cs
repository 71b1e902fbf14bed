using System.Diagnostics;
using System.Runtime.InteropServices;
using SelsaRa.App.Utils;
using SelsaRa.App.Models;
using Microsoft.Win32.SafeHandles;

namespace SelsaRa.App.Services;

/// <summary>
/// Implements <see cref="IDeviceEjectService"/>: a genuine eject at the volume level - lock,
/// dismount, allow media removal, eject. Windows goes through DeviceIoControl on the volume
/// handle; macOS defers to diskutil.
/// </summary>
public sealed class DeviceEjectService : IDeviceEjectService
{
    /// <summary>
    /// Windows runs on a pool thread because the eject is a chain of blocking DeviceIoControl
    /// calls; macOS awaits diskutil directly, since that path is already asynchronous.
    /// </summary>
    public Task<DeviceEjectResult> EjectAsync(ConnectedDevice device)
    {
        if (OperatingSystem.IsWindows())
            return Task.Run(() => EjectWindows(device.DriveLetter));
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return EjectMacAsync(device.DriveLetter);
        return Task.FromResult(
            new DeviceEjectResult(false, "Eject isn't supported on this platform yet - use your OS's own safe-remove/eject workflow instead."));
    }

    /// <summary>Kernel32 handle - sharing read+write is required so the lock/dismount calls actually reach the volume rather than being refused because something else already holds it open.</summary>
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint OpenExisting = 3;

    private static DeviceEjectResult EjectWindows(string driveLetter)
    {
        // The path becomes a volume device path such as \\.\E: from "E:\" - a trailing backslash
        // would open the root directory instead of the volume.
        using var handle = FsctlInterop.CreateFile(
            @"\\.\" + driveLetter.TrimEnd('\\'),
            FsctlInterop.GenericRead | FsctlInterop.GenericWrite,
            FileShareRead | FileShareWrite,
            0,
            OpenExisting,
            0,
            0);

        if (handle.IsInvalid)
            return new DeviceEjectResult(false, Win32Error("Couldn't open the drive"));

        // Locking first is what makes the dismount and eject meaningful: if any other handle has
        // open files on the volume, the lock fails and nothing further is attempted.
        if (!FsctlInterop.DeviceIoControl(handle, FsctlInterop.FsctlLockVolume, 0, 0, 0, 0, out _, 0))
            return new DeviceEjectResult(false, Win32Error("The drive is still in use") + " - close any open files or folders on it and try again.");

        // Dismounting after the lock invalidates the file system's cached state, so no later write
        // can reach the media after it leaves the machine.
        if (!FsctlInterop.DeviceIoControl(handle, FsctlInterop.FsctlDismountVolume, 0, 0, 0, 0, out _, 0))
            return new DeviceEjectResult(false, Win32Error("Couldn't dismount the drive"));

        // Prevent = 0 clears any removal lock on the media; otherwise the eject can be refused.
        var mediaRemoval = new FsctlInterop.PreventMediaRemoval { Prevent = 0 };
        int size = Marshal.SizeOf<FsctlInterop.PreventMediaRemoval>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(mediaRemoval, buffer, false);
            // The result of this call is deliberately not checked, so a drive that doesn't support
            // removal locking still goes on to the eject.
            FsctlInterop.DeviceIoControl(handle, FsctlInterop.IoctlStorageMediaRemoval, buffer, size, 0, 0, out _, 0);
        }
        finally
        {
            // Freed in finally so the unmanaged buffer never leaks, even if marshalling throws.
            Marshal.FreeHGlobal(buffer);
        }

        if (!FsctlInterop.DeviceIoControl(handle, FsctlInterop.IoctlStorageEject, 0, 0, 0, 0, out _, 0))
            return new DeviceEjectResult(false, Win32Error("Couldn't eject the drive"));

        return new DeviceEjectResult(true);
    }

    /// <summary>
    /// Must run straight after the failing P/Invoke: SetLastError captures the code, but any later
    /// interop call can overwrite it.
    /// </summary>
    private static string Win32Error(string what)
    {
        string detail = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
        return $"{what}: {detail}";
    }

    private static async Task<DeviceEjectResult> EjectMacAsync(string driveLetter)
    {
        try
        {
            var start = new ProcessStartInfo("diskutil")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // ArgumentList passes each value as its own argument, so a volume path containing
            // spaces needs no quoting.
            start.ArgumentList.Add("eject");
            start.ArgumentList.Add(driveLetter);

            using var process = Process.Start(start);
            if (process is null)
                return new DeviceEjectResult(false, "Couldn't start diskutil.");

            // Drained up front rather than inside the failure branch: diskutil's stderr pipe can
            // otherwise fill (and stall the process) on a slow-to-respond eject rather than a
            // fast failure - cheap to do unconditionally compared to the eject itself.
            string stderr = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);
            // A non-zero exit reports diskutil's own stderr text, with a generic message when
            // stderr is empty.
            return process.ExitCode == 0
                ? new DeviceEjectResult(true)
                : new DeviceEjectResult(false, string.IsNullOrWhiteSpace(stderr) ? "diskutil eject failed." : stderr.Trim());
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ErrorLog.Write("Eject", ex);
            return new DeviceEjectResult(false, ex.Message);
        }
    }
}

/// <summary>The Win32 device control codes, structures and P/Invoke declarations <see cref="DeviceEjectService"/> needs.</summary>
internal static class FsctlInterop
{
    internal const uint GenericRead = 0x80000000;
    internal const uint GenericWrite = 0x40000000;

    internal const uint FsctlLockVolume = 0x00090018;
    internal const uint FsctlDismountVolume = 0x00090020;
    internal const uint IoctlStorageMediaRemoval = 0x002D4804;
    internal const uint IoctlStorageEject = 0x002D4808;

    /// <summary>IOCTL_STORAGE_MEDIA_REMOVAL's input - 0 allows the media to be removed.</summary>
    internal struct PreventMediaRemoval
    {
        public byte Prevent;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    internal static extern bool DeviceIoControl(
        SafeFileHandle device,
        uint control,
        IntPtr inBuffer,
        int inBufferSize,
        IntPtr outBuffer,
        int outBufferSize,
        out int bytesReturned,
        IntPtr overlapped);
}
