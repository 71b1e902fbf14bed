/*
 * Describe turns one parsed script command into a readable line plus an optional tip. It first
 * tries a switch over the keywords it knows, where each case returns only if its identifier or
 * value parses. Otherwise it falls through to the catalog's labelled toggles and choices, and
 * finally to the trimmed raw line. The private helpers format sound slots, counts, sound file
 * paths and capitalisation.
 */
using System;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Turns a raw script line (keyword ^identifier, value) into something a
/// player can read without the reference guide open. The raw line is still
/// there for when someone wants it.
/// </summary>
public static class ScriptCommandSummary
{
    /// <returns>
    /// <c>Readable</c> is the plain-English line, or the raw one if the
    /// keyword is something this app doesn't know about. <c>Tip</c> is an
    /// aside worth showing alongside (extra detail about what the line
    /// does, like which menu a sound is filed under), or null.
    /// </returns>
    public static (string Readable, string? Tip) Describe(ScriptCommand c)
    {
        var raw = c.RawLine.Trim();
        var identifier = c.Identifier;
        // Null unless the identifier is S1 or S2 in any case, so sound commands aimed at other
        // targets skip their case and go on to the fallbacks.
        var soundSlot = SlotLabel(c.Identifier);

        // Cases break instead of returning when input doesn't fit, so the catalog lookup and then
        // the raw line still get a chance below.
        switch (c.Keyword)
        {
            case "SELECT_SOUND":
                if (soundSlot != null && !string.IsNullOrEmpty(c.Value))
                    return Choose(soundSlot, c.Value);
                break;

            case "PLAY":
                if (soundSlot != null)
                    return ("Play " + soundSlot, null);
                break;
            case "STOP":
                if (soundSlot != null)
                    return ("Stop " + soundSlot, null);
                break;
            case "PAUSE":
                if (soundSlot != null)
                    return ("Pause " + soundSlot, null);
                break;
            case "RESUME":
                if (soundSlot != null)
                    return ("Resume " + soundSlot, null);
                break;

            case "VOLUME":
                if (soundSlot != null && TryParseInt(c.Value, out var volume))
                    return ($"Set {soundSlot} volume to {volume}", null);
                break;
            case "PITCH":
                // The format puts a plus on positive values: 3 gives "+3", -2 gives "-2", 0 gives
                // "0".
                if (soundSlot != null && TryParseInt(c.Value, out var pitch))
                    return ($"Set {soundSlot} pitch to {pitch:+0;-0;0}", null);
                break;

            case "WAIT_SECONDS":
                // The wait and loop counts come from the identifier, not the value.
                if (TryParseInt(identifier, out var seconds))
                    return ("Wait " + Count(seconds, "second"), null);
                break;
            case "WAIT_MINUTES":
                if (TryParseInt(identifier, out var minutes))
                    return ("Wait " + Count(minutes, "minute"), null);
                break;
            case "WAIT_HOURS":
                if (TryParseInt(identifier, out var hours))
                    return ("Wait " + Count(hours, "hour"), null);
                break;

            case "LOOP":
                // A loop count of 1 reads "1 more time" and 3 reads "3 more times".
                if (TryParseInt(identifier, out var loops))
                    return ("Repeat the steps above " + Count(loops, "more time"), "Plays once, then goes back to the start and repeats");
                break;

            case "END":
                return ("End of script", null);
            case "RESET":
                return ("Reset", null);

            case "MONO_STEREO_MODE":
                if (identifier != null)
                {
                    // Modes it doesn't recognise are shown exactly as written.
                    var mode = identifier.ToUpperInvariant() switch
                    {
                        "MONO" => "Mono",
                        "STEREO" => "Stereo",
                        "SEP_MONO" => "Separate mono",
                        _ => identifier,
                    };
                    return ("Audio mode: " + mode, null);
                }
                break;

            case "AGL_THRESHOLD":
                if (TryParseInt(identifier, out var threshold))
                    return ($"Audio limiter threshold: {threshold}", null);
                break;
        }

        if (ScriptCommandCatalog.TryGetChoice(c.Keyword, out var label, out var options))
        {
            // This compares by reference, so only lists that are the shared OffOn instance are
            // treated as on/off. Other lists, such as decoy speeds, go to Named, which turns
            // "MED-FAST" into "Med-fast".
            if (!ReferenceEquals(options, ScriptCommandCatalog.OffOn))
                return Named(label, identifier, raw);
            return OnOff(label, identifier, raw);
        }

        return (raw, null);
    }

    private static (string, string?) Choose(string slot, string path)
    {
        // "Sounds\Category\Combat\Hit.wav" splits into four segments, so name is "Hit",
        // folderStart is 1 and menu is "Category > Combat". The tip for slot S1 then becomes
        // "Sound 1 · Category > Combat".
        var segments = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var file = segments.Length > 0 ? segments[^1] : path;
        var dot = file.LastIndexOf('.');
        // dot > 0 keeps a name that starts with a dot, such as ".wav", whole instead of emptying
        // it.
        var name = dot > 0 ? file[..dot] : file;

        // "Sounds\Category\Combat\Hit.wav" → point at the folder the
        // programmer filed it in, minus the generic root folder.
        var folderStart = segments.Length > 0 && segments[0].Equals("Sounds", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        // Menu is null when the file sits at the top level or directly under Sounds, and then the
        // tip is just the slot.
        var menu = segments.Length - 1 > folderStart
            ? string.Join(" > ", segments[folderStart..^1])
            : null;

        var readable = "Choose sound: " + name;
        return (readable, menu == null ? Capitalize(slot) : Capitalize(slot) + " · " + menu);
    }

    /// <summary>
    /// The match ignores case; any other value, including null, shows the raw line.
    /// </summary>
    private static (string, string?) OnOff(string label, string? value, string raw)
        => value?.ToUpperInvariant() switch
        {
            "ON" => (label + ": on", null),
            "OFF" => (label + ": off", null),
            _ => (raw, null),
        };

    private static (string, string?) Named(string label, string? value, string raw)
    {
        if (!string.IsNullOrEmpty(value))
            return (label + ": " + Sentence(value), null);
        return (raw, null);
    }

    private static string Sentence(string value) => Capitalize(value.ToLowerInvariant());
    private static string Capitalize(string input) => input.Length == 0 ? input : char.ToUpperInvariant(input[0]) + input[1..];

    private static string? SlotLabel(string? identifier) => identifier?.ToUpperInvariant() switch
    {
        "S1" => "sound 1",
        "S2" => "sound 2",
        _ => null,
    };

    /// <summary>
    /// Only exactly 1 is singular, so 0 gives "0 seconds".
    /// </summary>
    private static string Count(int count, string unit) => count == 1 ? "1 " + unit : $"{count} {unit}s";

    /// <summary>
    /// This parses with invariant culture and allows only a leading sign, so whitespace, decimals
    /// or thousands separators make it fail. Null also fails.
    /// </summary>
    private static bool TryParseInt(string? input, out int value) => int.TryParse(input, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out value);
}
