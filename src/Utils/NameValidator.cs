namespace SelsaRa.App.Utils;

/// <summary>
/// Character rules for names typed by the user: file and script names, and category folder names.
/// </summary>
public static class NameValidator
{
    private const string DisallowedCharacters = ".,+~#%{}$!'@`=:*?<>|\"/\\";

    /// <summary>True when the name holds a special character (e.g. . , + ~ # % { } $ ! ' @ ` = : * ? &lt; &gt; |) or a control character.</summary>
    public static bool HasDisallowedCharacters(string name) =>
        name.Any(c => DisallowedCharacters.Contains(c) || char.IsControl(c));

    /// <summary>True when a category folder name holds anything but letters, numbers, spaces, &amp; and -.</summary>
    public static bool HasDisallowedFolderCharacters(string name) =>
        name.Any(c => !(char.IsLetterOrDigit(c) || c is ' ' or '&' or '-'));
}
