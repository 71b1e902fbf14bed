/*
 * Contract for a gate around device work; TryAcquire returns a nullable handle, with IsHeld,
 * Reason and Changed showing its state.
 */
namespace SelsaRa.App.Services;

public interface IDeviceWorkGate
{
    bool IsHeld { get; }

    string? Reason { get; }

    event EventHandler? Changed;

    IDisposable? TryAcquire(string reason);
}
