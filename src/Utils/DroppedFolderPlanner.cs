using System.IO;
using System.Linq;

namespace SelsaRa.App.Utils;

/// <summary>
/// Decision logic for drag-and-drop of whole folders onto the device's file list.
/// </summary>
public static class DroppedFolderPlanner
{
    /// <summary>
    /// Deepest nesting of categories that PlayList.txt supports.
    /// </summary>
    public const int MaxNodeDepth = 2;

    /// <summary>
    /// The device folder last resolved by <see cref="TryResolveOrCreateDeviceFolder"/>, where dropped sounds go.
    /// </summary>
    public static string DeviceSoundsPath { get; set; } = string.Empty;

    /// <summary>
    /// Decides whether a folder dropped into a parent at targetInsertionDepth would nest deeper
    /// than MaxNodeDepth. A dropped folder may hold subfolders only one level deep.
    /// </summary>
    public static bool TryValidateDepth(string directoryPath, int targetInsertionDepth,
        out int relativeDepth, out string? error)
    {
        relativeDepth = 1;
        error = null;

        string folderName = Path.GetFileName(directoryPath);
        bool hasSubfolders = false;
        // Only two levels are walked: any grandchild folder fails at once, so deeper trees are
        // never enumerated.
        foreach (string childDirectory in Directory.EnumerateDirectories(directoryPath))
        {
            hasSubfolders = true;
            if (Directory.EnumerateDirectories(childDirectory).Any())
            {
                error = $"\"{folderName}\" has folders more than one level deep - flatten it " +
                        "before dropping it here.";
                return false;
            }
        }
        // Depth counts the folder itself, plus one if it has subfolders; files inside add none.
        relativeDepth = hasSubfolders ? 2 : 1;

        // For example, a folder with subfolders (depth 2) dropped at insertion depth 1 gives 3,
        // over the limit of 2; dropped at depth 0 it fits.
        if (targetInsertionDepth + relativeDepth > MaxNodeDepth)
        {
            error = $"Can't drop \"{folderName}\" there - the result would need more nesting " +
                    "than PlayList.txt supports (category → sub-category → file, 3 levels " +
                    "max).";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Validates a category name and creates (or reuses) the matching folder on the device.
    /// Category names are limited to 32 characters.
    /// </summary>
    public static bool TryResolveOrCreateDeviceFolder(string parentDeviceFolder,
        string desiredName, out string? folderPath, out string? error)
    {
        folderPath = null;
        error = null;

        // Both the general and the folder-specific character checks must pass.
        if (NameValidator.HasDisallowedCharacters(desiredName)
            || NameValidator.HasDisallowedFolderCharacters(desiredName))
        {
            error = $"\"{desiredName}\" contains characters that aren't allowed in a category " +
                    "name (use only letters, numbers, spaces, & and -). Rename the folder and " +
                    "try again.";
            return false;
        }
        // Length is counted in UTF-16 code units, so 32 is the most allowed.
        if (desiredName.Length > 32)
        {
            error = $"\"{desiredName}\" is longer than 32 " +
                    "characters, which is too long for a category name. Rename the folder to " +
                    "something shorter and try again.";
            return false;
        }

        string candidatePath = Path.Combine(parentDeviceFolder, desiredName);
        if (File.Exists(candidatePath))
        {
            // A file with that name blocks the folder; an existing directory is reused as-is.
            error = $"A file named \"{desiredName}\" already exists there - can't use that " +
                    "name for a category.";
            return false;
        }
        // Does nothing if the directory already exists, which is what allows reuse.
        Directory.CreateDirectory(candidatePath);
        folderPath = candidatePath;
        DeviceSoundsPath = candidatePath;
        return true;
    }
}
