namespace SelsaRa.App.Utils;

/// <summary>
/// Keeps the per-device names in <see cref="ScriptCommandCatalog"/>.
/// </summary>
public static class ScriptCommandCatalogDefaults
{
    /// <summary>Puts the motion and bottom speaker names back to their defaults.</summary>
    public static void ResetCatalog()
    {
        ScriptCommandCatalog.MotionName = "FoxMotion";
        ScriptCommandCatalog.BottomSpeakerName = "Bottom speaker";
    }
}
