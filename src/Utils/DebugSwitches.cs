namespace SelsaRa.App.Utils;

/// <summary>
/// Switches used for testing.
/// </summary>
public static class DebugSwitches
{
    /// <summary>
    /// This is only set from within this class.
    /// </summary>
    public static bool FakeUpdate { get; private set; }

    public static void Initialize(string[] args)
    {
        FakeUpdate = args.Contains("--fake-update", StringComparer.OrdinalIgnoreCase);
    }
}
