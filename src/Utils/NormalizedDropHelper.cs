namespace SelsaRa.App.Utils;

/// <summary>
/// Moves the files a drop prepared for the unit into their folder on the unit.
/// </summary>
public static class NormalizedDropHelper
{
    /// <summary>
    /// Moves every file of <paramref name="sourceFolder"/> into <paramref name="deviceFolder"/>,
    /// replacing files of the same name. A null folder means nothing was prepared.
    /// </summary>
    public static void MoveToDeviceFolder(string? sourceFolder, string deviceFolder)
    {
        if (sourceFolder is null || !Directory.Exists(sourceFolder)) return;
        Directory.CreateDirectory(deviceFolder);
        foreach (var file in Directory.GetFiles(sourceFolder))
        {
            File.Move(file, Path.Combine(deviceFolder, Path.GetFileName(file)), overwrite: true);
        }
    }
}
