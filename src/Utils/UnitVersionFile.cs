using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// The unit's firmware version, and comparing version numbers.
/// </summary>
public static class UnitVersionFile
{
    /// <summary>The file at the card's root where the unit's firmware writes its version; older firmware writes none.</summary>
    public const string FileName = "Version.txt";

    /// <summary>The version the unit reports (the file's first non-blank line), or null when it reports none.</summary>
    public static string? Read(ConnectedDevice device)
    {
        var path = Directory.EnumerateFiles(device.RootPath, FileName, new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).FirstOrDefault();
        return path is null ? null : File.ReadLines(path).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
    }

    /// <summary>Compares dotted version numbers part by part: below 0 when a is older, 0 when equal, above 0 when newer.</summary>
    public static int Compare(string a, string b)
    {
        var left = Parts(a);
        var right = Parts(b);
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            var diff = (i < left.Length ? left[i] : 0).CompareTo(i < right.Length ? right[i] : 0);
            if (diff != 0) return diff;
        }
        return 0;
    }

    private static long[] Parts(string version) =>
        version.Trim().TrimStart('v', 'V').Split('.').Select(p => long.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
}
