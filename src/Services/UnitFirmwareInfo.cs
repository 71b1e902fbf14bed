using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

/// <summary>
/// What BELTELIX publishes for one unit: which version it is, where the file comes from and how to check it.
/// </summary>
/// <param name="Model">The exact model this is for.</param>
/// <param name="Version">BELTELIX's version of the firmware.</param>
/// <param name="Sha256">SHA256 of the file, as BELTELIX publishes it. Checked after the download.</param>
/// <param name="FileName">The name the file is given on the unit's drive.</param>
public sealed record UnitFirmwareInfo(
    DeviceModel Model, string Version, string Sha256, string Release, string Url, string FileName)
{
}
