using SelsaRa.App.Utils.RemoteFirmware;

namespace SelsaRa.App.Models;

/// <summary>
/// A remote firmware image ready to program, with its version.
/// </summary>
public sealed record StagedFirmware(RemoteProgramImage Image, string Version);
