using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Looks at the SoundsList.bin the unit writes, read-only.
/// </summary>
public static class SoundsListBinCheck
{
    public static SoundsListBinStatus? Check(ConnectedDevice device)
    {
        var file = new FileInfo(Path.Combine(device.SoundsPath, device.Profile.SoundsListBinFileName));
        return new SoundsListBinStatus(file.Exists, file.Exists ? file.Length : 0);
    }
}
