using System;
using System.Collections.Generic;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Pitch range for a channel's sound: -10 to 10, except that a .32b sound can't go
/// above 0 (normal pitch).
/// </summary>
public static class PitchLimits {
    public const int Min = -10;
    public const int Max = 10;

    /// <summary>Whether this app's pitch steppers may use the lower range only.</summary>
    public static bool IsLowerOnly(string soundPath) =>
        !string.IsNullOrWhiteSpace(soundPath)
        && soundPath.Trim().Trim('"').EndsWith(".32b", StringComparison.OrdinalIgnoreCase);

    public static int MaxFor(string soundPath) => IsLowerOnly(soundPath) ? 0 : Max;

    /// <summary>The file selected for <paramref name="channel"/> at/before <paramref name="lastIndex"/>, or null.</summary>
    public static string? SoundAt(IReadOnlyList<ScriptCommand> commands, int lastIndex, string channel) {
        // Searches backwards from lastIndex, clamped to the list, so the latest SELECT_SOUND for
        // the channel wins; the channel match ignores case.
        for (var i = Math.Min(lastIndex, commands.Count - 1); i >= 0; i--) {
            var command = commands[i];
            if (command.Keyword == "SELECT_SOUND"
                && string.Equals(command.Identifier, channel, StringComparison.OrdinalIgnoreCase)) {
                return command.Value;
            }
        }
        return null;
    }

    /// <summary>The cap <paramref name="commands"/> at <paramref name="lastIndex"/> allows for <paramref name="channel"/>.</summary>
    public static int MaxAt(IReadOnlyList<ScriptCommand> commands, int lastIndex, string channel)
        => MaxFor(SoundAt(commands, lastIndex, channel)!);

    public static string LowerOnlyNote(string channelName)
        => $"{channelName}'s sound is a .32b file, which can only go lower than normal pitch (0 down to -10).";

    public static string AtLimitMessage(string channelName, int delta, int max)
        => delta <= 0
            ? $"{channelName}'s pitch is already at its lowest (-10)."
            : max >= Max
                ? $"{channelName}'s pitch is already at its highest (10)."
                : $"{channelName}'s sound is a .32b file, so its pitch can't go above 0 (normal).";
}
