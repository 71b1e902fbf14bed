namespace SelsaRa.App.Models;

/// <summary>
/// A downloaded unit firmware file on the computer and its checked SHA256.
/// </summary>
public sealed record StagedUnitFirmware(string Path, string Sha256);
