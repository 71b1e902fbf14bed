using SelsaRa.App.Services;

namespace SelsaRa.App.Models;

/// <summary>
/// The outcome of one unit firmware lookup: its status, the firmware found if any, and a message.
/// </summary>
public sealed record UnitFirmwareLookup(RemoteFirmwareStatus Status, UnitFirmwareInfo? Info, string? Message);
