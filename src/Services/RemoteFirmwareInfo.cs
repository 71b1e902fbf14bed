namespace SelsaRa.App.Services
{
    /// <summary>
    /// The manufacturer's firmware image for one TX2000 remote model: its release and a checksum.
    /// </summary>
    public sealed record RemoteFirmwareInfo(string Model, string Firmware, string Sha256, string Release, string Url);

    /// <summary>
    /// The outcome of one firmware lookup: its status, the image found if any, and a message.
    /// </summary>
    public sealed record RemoteFirmwareLookup(RemoteFirmwareStatus Status, RemoteFirmwareInfo? Info, string? Message);
}
