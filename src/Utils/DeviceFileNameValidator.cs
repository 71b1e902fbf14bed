using System.IO;
using System.Linq;

namespace SelsaRa.App.Utils;

/// <summary>
/// Names as they can be written to the unit's FAT card.
/// </summary>
public static class DeviceFileNameValidator
{
    /// <summary>
    /// Replaces every character a FAT file name can't hold with an underscore, and drops trailing dots and spaces.
    /// </summary>
    public static string SanitizeFileName(string fileName)
    {
        char[] invalid = ['"', '*', '/', ':', '<', '>', '?', '\\', '|'];
        string sanitized = new(fileName.Select(c => c < 32 || invalid.Contains(c) ? '_' : c).ToArray());
        return sanitized.TrimEnd('.', ' ');
    }
}
