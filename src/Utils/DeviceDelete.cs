using System.IO;

namespace SelsaRa.App.Utils;

/// <summary>
/// Deletes files and folders on the unit.
/// </summary>
public static class DeviceDelete
{
    public static void File(string path) => System.IO.File.Delete(path);

    /// <summary>
    /// Deletes the folder with everything in it.
    /// </summary>
    public static void Directory(string path) => System.IO.Directory.Delete(path, recursive: true);
}
