namespace SelsaRa.App.Models;

/// <summary>
/// Raised when a supported unit is attached; carries the unit's card.
/// </summary>
public sealed class DeviceConnectedEventArgs(ConnectedDevice device) : EventArgs
{
    public ConnectedDevice Device { get; } = device;
}
