namespace SelsaRa.App.Utils;

/// <summary>
/// The log of sound integrity checks.
/// </summary>
public static class SoundCheckLog
{
    public static string FilePath { get; } = Path.Combine(AppDataPaths.GetAppDataDirectory(), "sound-check.log");
}
