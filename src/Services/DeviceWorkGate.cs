namespace SelsaRa.App.Services;

/// <summary>
/// Implements <see cref="IDeviceWorkGate"/>: one token at a time, handed to whichever
/// user-initiated device operation starts first (see the interface's own docs) - a second
/// acquire attempt while one's already held just returns null rather than queueing, which is
/// what the UI warning wants ("something else is already writing to the device"), not
/// waiting-your-turn semantics.
/// </summary>
public sealed class DeviceWorkGate : IDeviceWorkGate
{
    /// <summary>
    /// Never held while <see cref="Changed"/> is raised, so a subscriber taking a lock of its
    /// own can't deadlock against it - just reading/assigning <see cref="current"/> inline,
    /// in one short critical section each.
    /// </summary>
    private readonly object gate = new object();

    private WorkToken? current;

    public bool IsHeld
    {
        get
        {
            lock (gate)
                return current is not null;
        }
    }

    public string? Reason
    {
        get
        {
            lock (gate)
                return current?.Reason;
        }
    }

    public event EventHandler? Changed;

    public IDisposable? TryAcquire(string reason)
    {
        WorkToken granted;
        lock (gate)
        {
            // Refuses rather than queues: the caller gets null and should tell the user that
            // another operation holds the device.
            if (current is not null)
                return null;
            granted = new WorkToken(this, reason);
            current = granted;
        }
        // Raised outside the lock so subscribers may take their own locks without deadlocking
        // against this gate.
        Changed?.Invoke(this, EventArgs.Empty);
        return granted;
    }

    /// <summary>Only the token <see cref="TryAcquire"/> actually handed out for the current hold is allowed to release it - <see cref="WorkToken.Dispose"/>'s own "am I still the current token?" check, routed through here.</summary>
    private void Release(WorkToken token)
    {
        lock (gate)
        {
            // A token that was already released, or is disposed a second time, finds a different
            // or no current hold and does nothing, so a stale dispose can never release someone
            // else's hold.
            if (!ReferenceEquals(current, token))
                return;
            current = null;
        }
        // Raised only when a hold actually ended, never for an ignored stale dispose.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>One hold's lifetime, returned to the caller of <see cref="TryAcquire"/> - disposing it (or a late second dispose, which just re-checks against the current hold rather than blindly releasing whatever the gate is on now) releases the gate.</summary>
    private sealed class WorkToken : IDisposable
    {
        private readonly DeviceWorkGate owner;
        private readonly string reason;

        public WorkToken(DeviceWorkGate owner, string reason)
        {
            this.owner = owner;
            this.reason = reason;
        }

        public string Reason => reason;

        public void Dispose() => owner.Release(this);
    }
}
