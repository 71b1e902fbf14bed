namespace SelsaRa.App.Services;

/// <summary>Outcome of a «Eject/Safely Remove Device» request.</summary>
public sealed record DeviceEjectResult(bool Success, string? ErrorMessage = null);
