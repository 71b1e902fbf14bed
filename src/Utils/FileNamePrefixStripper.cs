using System.Text.RegularExpressions;

namespace SelsaRa.App.Utils;

/// <summary>
/// Strips the two-letter library prefix from a shipped sound name: "AA 2010 ALASKAN.WAV" becomes "2010 ALASKAN.WAV".
/// </summary>
public static class FileNamePrefixStripper
{
    private static readonly Regex Prefix = new(@"^[A-Za-z]{2} (?=\S)", RegexOptions.Compiled);

    /// <summary>
    /// The name without its prefix, or the name unchanged when it has none.
    /// </summary>
    public static string Strip(string fileName) => Prefix.Replace(fileName, string.Empty, 1);
}
