using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// The Remote Settings dialog's arithmetic, kept out of the window: where a setting stands at a
/// point in the script, and what pressing a key does to it.
/// </summary>
public static class RemoteSettingsLogic
{
    /// <summary>
    /// A setting's current stand as the script replays to <paramref name="lastIndex"/>: start at
    /// the row's default, let RESET put back the keyword's reset default where it has one, then
    /// every later command with the keyword's state key in turn. Identifiers that aren't one of
    /// the row's own values are ignored.
    /// </summary>
    public static string? CurrentValue(IReadOnlyList<ScriptCommand> commands, int lastIndex, RemoteSettingRow row)
    {
        if (row.Keyword is null) return null;
        // Commands are matched on the state key, so keywords sharing a key set the same setting.
        string key = ScriptCommandCatalog.StateKey(row.Keyword);
        string? value = row.DefaultValue;
        for (int i = 0; i <= lastIndex && i < commands.Count; i++)
        {
            var cmd = commands[i];
            if (cmd.Keyword == "RESET")
            {
                // RESET changes the value only for keywords that have a reset default; others keep
                // their value through it.
                if (ScriptCommandCatalog.TryGetResetDefault(row.Keyword, out var restored)) value = restored;
                continue;
            }
            if (ScriptCommandCatalog.StateKey(cmd.Keyword) != key) continue;
            // An identifier that isn't one of the row's values leaves the value unchanged.
            if (cmd.Identifier is { } ident && CoerceToValue(row, ident) is { } committed) value = committed;
        }
        return value;
    }

    /// <summary>
    /// What pressing an arrow key does to the current value: ON/OFF toggles, the others step one
    /// place along their own list and stop at the end.
    /// </summary>
    public static string StepValue(RemoteSettingRow row, string? current, int direction)
    {
        if (row.Values.Count == 0) return current ?? string.Empty;
        int at = IndexOf(row, current ?? row.DefaultValue);
        // An unknown current value steps as if from the first value.
        if (at < 0) at = 0;
        // ON/OFF rows assume exactly two values; the direction is ignored and 1 - at flips between
        // them.
        if (row.IsOnOff) return row.Values[1 - at];
        // Other rows clamp at both ends, so pressing past the end keeps the end value.
        return row.Values[Math.Clamp(at + Math.Sign(direction), 0, row.Values.Count - 1)];
    }

    /// <summary>What the readout beside a setting's name shows for a value.</summary>
    public static string Display(RemoteSettingRow row, string? value)
    {
        int at = IndexOf(row, value);
        // A value not in the row shows as its own text, and null shows empty.
        return at < 0 ? value ?? string.Empty : row.ValueLabels[at];
    }

    /// <summary>
    /// The command a step press puts on the tree, or null for a press that changed nothing: one
    /// line a step, and none at all when the remote already stood where the arrows ended.
    /// </summary>
    public static ScriptCommand? CommitStep(RemoteSettingRow row, string? current, string? edited)
    {
        // Nothing is emitted for a row without a keyword, a value outside the row's list, or no
        // change ignoring case.
        if (row.Keyword is null || IndexOf(row, edited) < 0 || string.Equals(current, edited, StringComparison.OrdinalIgnoreCase)) return null;
        return ScriptCommand.Simple(row.Keyword, edited!);
    }

    /// <summary>
    /// True when no command up to <paramref name="lastIndex"/> sets ADVX360_SPEED.
    /// </summary>
    public static bool NeedsDefaultRate(IReadOnlyList<ScriptCommand> commands, int lastIndex)
    {
        for (int i = 0; i <= lastIndex && i < commands.Count; i++)
            if (commands[i].Keyword == "ADVX360_SPEED") return false;
        return true;
    }

    public static ScriptCommand DefaultRateStep() => ScriptCommand.Simple("ADVX360_SPEED", "MED");

    private static int IndexOf(RemoteSettingRow row, string? value)
    {
        if (value is null) return -1;
        for (int i = 0; i < row.Values.Count; i++)
            if (string.Equals(row.Values[i], value, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>
    /// The row's own spelling of a read identifier, or null when it isn't one of the row's values.
    /// </summary>
    private static string? CoerceToValue(RemoteSettingRow row, string identifier)
    {
        int index = IndexOf(row, identifier);
        return index < 0 ? null : row.Values[index];
    }
}
