/*
 * Asks Windows whether a volume is marked dirty by opening the volume's device path and sending it
 * a file-system control request, then maps the answer to Dirty, Clean, Unknown or NotAvailable. On
 * any other operating system it returns NotAvailable without touching the drive.
 */
namespace SelsaRa.App.Utils;

/// <summary>
/// The file system's "dirty" flag of a volume (set when it was not unmounted cleanly).
/// </summary>
public static class VolumeDirtyFlag
{
    private const uint FsctlIsVolumeDirty = 0x00090078;
    private const uint VolumeIsDirty = 1;

    /// <summary>
    /// A drive name such as "E:\" loses its trailing slashes and gains the device prefix, giving
    /// "\\.\E:", which opens the volume itself rather than its root folder.
    /// </summary>
    public static VolumeDirtyState Query(string driveName)
    {
        if (!OperatingSystem.IsWindows()) return VolumeDirtyState.NotAvailable;
        using var handle = CreateFile(@"\\.\" + driveName.TrimEnd('\\', '/'), 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (handle.IsInvalid) return VolumeDirtyState.Unknown;
        // Only the lowest bit of the returned word is tested, and a failed request yields Unknown,
        // so a volume that can't be queried is never reported as Clean.
        return DeviceIoControl(handle, FsctlIsVolumeDirty, IntPtr.Zero, 0, out var flags, 4, out _, IntPtr.Zero)
            ? (flags & VolumeIsDirty) != 0 ? VolumeDirtyState.Dirty : VolumeDirtyState.Clean
            : VolumeDirtyState.Unknown;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle device, uint code, IntPtr inBuffer, uint inSize, out uint outBuffer, uint outSize, out uint returned, IntPtr overlapped);
}
