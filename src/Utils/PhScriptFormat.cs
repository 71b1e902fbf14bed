using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// A .ph script holds one command per line, as <see cref="ScriptCommand.RawLine"/> prints it:
/// the keyword, then an identifier (a channel or an amount), then an optional value, which is
/// quoted when it is a sound path (<c>SELECT_SOUND S1 "Sounds\Cat\Sub\x.wav"</c>).
/// </summary>
public static class PhScriptFormat
{
    /// <summary>The command on one line, or null for a blank line.</summary>
    public static ScriptCommand? ParseLine(string line)
    {
        var raw = line.Trim();
        if (raw.Length == 0) return null;
        var parts = raw.Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries);
        return new ScriptCommand
        {
            Keyword = parts[0],
            Identifier = parts.Length > 1 ? Unquote(parts[1]) : null,
            Value = parts.Length > 2 ? Unquote(parts[2].Trim()) : null,
            RawLine = raw,
        };
    }

    /// <summary>The script's text: each command's line, ended by CR LF.</summary>
    public static string Write(IEnumerable<ScriptCommand> commands) => string.Concat(commands.Select(c => c.RawLine + "\r\n"));

    private static string Unquote(string text) =>
        text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;
}
