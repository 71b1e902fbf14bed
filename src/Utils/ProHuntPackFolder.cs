namespace SelsaRa.App.Utils;

/// <summary>
/// Sounds installed on the unit by a Pro-Hunt bundle import.
/// </summary>
public static class ProHuntPackFolder
{
    /// <summary>How many files lie in the folder and its subfolders; 0 when the folder is absent.</summary>
    public static int InstalledFileCount(string folderPath) =>
        Directory.Exists(folderPath) ? Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories).Count() : 0;
}
