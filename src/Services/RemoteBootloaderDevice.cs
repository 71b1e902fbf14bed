using HidSharp;

namespace SelsaRa.App.Services;

/// <summary>
/// Finds the remote while it sits in firmware upgrade mode: a USB HID device with the bootloader's
/// vendor and product id.
/// </summary>
public static class RemoteBootloaderDevice
{
    public const int VendorId = 0x04D8;
    public const int ProductId = 0x003C;

    /// <summary>The list the remote is looked for in; the local machine's unless another is handed in.</summary>
    public static DeviceList Devices { get; set; } = DeviceList.Local;

    /// <summary>The remote's HID device, or null when none is connected.</summary>
    public static HidDevice? Find() => Devices.GetHidDeviceOrNull(VendorId, ProductId);
}
