using System;
using System.Text.RegularExpressions;

namespace SelsaRa.App.Utils;

/// <summary>
/// Switches visible text between "Loadout" and "Playlist" wording.
/// Every visible "Loadout" is routed through <see cref="Apply"/> on its way out.
/// </summary>
public static class Wording
{
    /// <summary>
    /// Matches Loadout or Loadouts as whole words but not a "Loadout.json" file name, so file names
    /// are left untouched.
    /// </summary>
    private static readonly Regex LoadoutPattern = new Regex("\\b([Ll])oadout(?=s?\\b)(?!\\.json)", RegexOptions.Compiled);

    public static bool UseLoadouts { get; private set; }

    /// <summary>
    /// Fired whenever <see cref="Revision"/> advances.
    /// </summary>
    public static event Action? Changed;

    public static int Revision { get; private set; }

    /// <summary>
    /// Sets the value without raising Changed or touching Revision, for use before any listener
    /// exists.
    /// </summary>
    public static void Initialize(bool useLoadouts)
    {
        UseLoadouts = useLoadouts;
    }

    /// <summary>
    /// Only a real change bumps Revision and raises Changed; setting the same value again does
    /// nothing.
    /// </summary>
    public static void Set(bool useLoadouts)
    {
        if (UseLoadouts != useLoadouts)
        {
            UseLoadouts = useLoadouts;
            Revision++;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Rewrites Loadout and loadout as Playlist and playlist when loadout wording is off.
    /// </summary>
    public static string Apply(string text)
    {
        if (UseLoadouts || string.IsNullOrEmpty(text))
        {
            return text;
        }

        // The leading letter is what tells the two spellings apart afterwards:
        // Loadout → Playlist, loadout → playlist.
        return LoadoutPattern.Replace(text, (Match match) => (match.Groups[1].Value == "L" ? "P" : "p") + "laylist");
    }
}
