using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Reads where a channel stands at a point in a list of commands: what is
/// playing on it, and at which pitch. Settings persist, so this means
/// reading the program backwards to find the last thing that set them.
///
/// Pure and read-only. Nothing here runs the hardware.
/// </summary>
public static class SolraNexPlacement
{
    public enum VolumeSpotKind
    {
        AtSelection,
        BeforePlay,
        ReplaceBeforePlay,
    }

    public readonly record struct VolumeSpot(
        VolumeSpotKind Kind, int PlayIndex, ScriptCommand? Existing);

    public readonly record struct Result(
        FadePlacement Placement,
        ScriptCommand? PlayStep,
        long? SecondsSincePlay);

    /// <summary>
    /// Timing lines (<c>WAIT_SECONDS</c>, <c>WAIT_MINUTES</c>,
    /// <c>WAIT_HOURS</c>) carry no channel. Walking back past one is
    /// remembered: a play found above a wait offers no fade.
    /// </summary>
    private static bool IsWait(ScriptCommand c) =>
        c.Keyword is "WAIT_SECONDS" or "WAIT_MINUTES" or "WAIT_HOURS";

    /// <summary>
    /// Where a volume line for the channel should go: just above the play
    /// that is in effect (replacing a volume line already sitting there),
    /// or at the selection when no fade over a play above is possible.
    /// </summary>
    public static VolumeSpot FindVolumeSpot(IReadOnlyList<ScriptCommand> commands, int insertIndex, string channel)
    {
        var (placement, play, _) = Find(commands, insertIndex, channel);
        if (placement != FadePlacement.PlayingAbove || play is null)
        {
            return new VolumeSpot(VolumeSpotKind.AtSelection, -1, Existing: null);
        }

        var playIndex = -1;
        // The play is located by reference, so an equal but separate command is never matched.
        for (var k = 0; k < commands.Count; k++)
        {
            if (ReferenceEquals(commands[k], play)) { playIndex = k; break; }
        }
        if (playIndex < 0)
        {
            return new VolumeSpot(VolumeSpotKind.AtSelection, -1, Existing: null);
        }

        // A volume line for the same channel directly above the play is reused rather than
        // stacked.
        if (playIndex > 0)
        {
            var above = commands[playIndex - 1];
            if (above is not null &&
                above.Keyword == "VOLUME" &&
                string.Equals(above.Identifier, channel, StringComparison.OrdinalIgnoreCase))
            {
                return new VolumeSpot(VolumeSpotKind.ReplaceBeforePlay, playIndex, above);
            }
        }

        return new VolumeSpot(VolumeSpotKind.BeforePlay, playIndex, Existing: null);
    }

    public static int PitchInEffect(
        IReadOnlyList<ScriptCommand> commands, int insertIndex, string channel)
    {
        for (var k = Math.Min(insertIndex, commands.Count - 1); k >= 0; k--)
        {
            var c = commands[k];
            // A reset clears every channel, so it ends the search whatever the channel.
            if (c.Keyword == "RESET") { return 0; }
            if (!string.Equals(c.Identifier, channel, StringComparison.OrdinalIgnoreCase)) { continue; }

            if (c.Keyword == "PITCH" && int.TryParse(c.Value, out var p))
            {
                return p;
            }

            // A play, stop or sound selection met before any pitch line means pitch is back at 0.
            if (c.Keyword is "PLAY" or "STOP" or "SELECT_SOUND")
            {
                return 0;
            }
        }
        return 0;
    }

    public static Result Find(
        IReadOnlyList<ScriptCommand> commands, int insertIndex, string channel)
    {
        // Clamping lets an insert index past the end read from the last command; an empty list
        // skips both walks and yields None.
        var start = Math.Min(insertIndex, commands.Count - 1);

        ScriptCommand? play = null;
        var playIndex = -1;
        var waits = false;
        var selected = false;
        var silenced = false;
        for (var k = start; k >= 0; k--)
        {
            var c = commands[k];
            // A wait counts only while no stop or reset has been passed, so a wait sitting below a
            // silencing line does not block a fade over a later play.
            if (IsWait(c)) { waits |= !silenced; continue; }
            if (c.Keyword == "RESET") { silenced = true; continue; }
            if (!string.Equals(c.Identifier, channel, StringComparison.OrdinalIgnoreCase)) { continue; }

            // A play above a stop or reset is silenced and ignored; the walk continues past it
            // toward an earlier selection.
            if (c.Keyword == "PLAY" && !silenced) { play = c; playIndex = k; break; }
            if (c.Keyword == "STOP") { silenced = true; continue; }
            if (c.Keyword == "SELECT_SOUND") { selected = true; break; }
        }

        if (play is not null)
        {
            // Any wait between the play and the start means the play is no longer fresh, so no
            // fade is offered. Otherwise elapsed time covers the play through the start, e.g. play
            // at 2 and start at 5 passes four commands.
            return waits
                ? new Result(FadePlacement.None, null, null)
                : new Result(
                    FadePlacement.PlayingAbove,
                    play,
                    SolraNexTimeline.SecondsPlayed(commands.Skip(playIndex).Take(start - playIndex + 1)));
        }

        // Nothing playing above. Is anything playing below?
        for (var k = start + 1; k < commands.Count; k++)
        {
            var c = commands[k];
            // The look below stops at the first timing line, reset or END, so only a play in the
            // same instant counts.
            if (IsWait(c) || c.Keyword is "RESET" or "END") { break; }
            if (!string.Equals(c.Identifier, channel, StringComparison.OrdinalIgnoreCase)) { continue; }
            if (c.Keyword == "PLAY") { return new Result(FadePlacement.PlayBelow, c, null); }
            if (c.Keyword is "STOP" or "SELECT_SOUND") { break; }
        }

        // A selected sound with no play nearby means a play can be added to carry the fade.
        return selected ? new Result(FadePlacement.CanAddPlay, null, null)
                        : new Result(FadePlacement.None, null, null);
    }
}

/// <summary>
/// An action: a group of commands with one time attached.
/// </summary>
public readonly record struct TimedAction(TimeSpan At, IReadOnlyList<ScriptCommand> Commands);

public sealed record TimelineResult(
    IReadOnlyList<ScriptCommand> Commands,
    TimeSpan Duration,
    bool ExceedsCap,
    int StepsNeeded,
    IReadOnlyList<TimelineLate> Late);

public sealed record TimelineLate(int ActionIndex, TimeSpan Requested, TimeSpan Actual);
