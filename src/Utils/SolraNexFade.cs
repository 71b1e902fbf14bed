using SelsaRa.App.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelsaRa.App.Utils;

/// <summary>
/// Builds the command lists behind the fade wizards. Pure functions (levels to commands,
/// no GUI, no I/O).
///
/// RAMPS are one-shot: a start level, an end level, a number of steps and a time. The unit
/// can change a level at most once a second, so a ramp can have at most as many steps as
/// it has seconds, and never more than the distance between the levels
/// (see <see cref="MaxRampSteps"/>).
///
/// OSCILLATIONS repeat a rise and fall between two levels for a number of cycles, with the
/// commands spread evenly over each cycle.
/// </summary>
public static class SolraNexFade
{
    /// <summary>
    /// The unit's limit on script steps; a fade is refused when the existing steps plus the new
    /// ones would go past it.
    /// </summary>
    private const int StepCap = SolraNexTimeline.MaxSteps;

    /// <summary>
    /// Maps a percentage to the unit's 0-40 level scale.
    /// </summary>
    public static int PercentToLevel(double percent) =>
        Math.Clamp((int)Math.Round(percent / 100 * ScriptCommand.MaxVolume, MidpointRounding.AwayFromZero), 0, ScriptCommand.MaxVolume);

    /// <summary>
    /// Inverse of PercentToLevel on the 0-40 scale, e.g. level 13 gives 32.5, rounded away from
    /// zero to 33.
    /// </summary>
    public static int LevelToPercent(int level) =>
        (int)Math.Round(level * 100.0 / ScriptCommand.MaxVolume, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The most steps a ramp from <paramref name="startLevel"/> to <paramref name="endLevel"/>
    /// can have and still fit in <paramref name="seconds"/> seconds: one step a second
    /// at the most.
    /// </summary>
    public static int MaxRampSteps(int startLevel, int endLevel, int seconds) =>
        Math.Min(Math.Abs(endLevel - startLevel), Math.Max(0, seconds));

    /// <summary>
    /// A straight-line ramp of <paramref name="steps"/> equal steps over
    /// <paramref name="seconds"/>.
    /// </summary>
    /// <param name="includeStart">Add the starting level as a command at time 0 (a fade-in)
    /// rather than assuming it has already been applied (fade-out).</param>
    public static FadePlan Ramp(
        FadeContext context,
        int startLevel,
        int endLevel,
        int seconds,
        int? steps,
        bool includeStart,
        bool addPlay = false,
        FadeKind kind = FadeKind.Volume,
        bool silentLeadIn = false)
    {
        var what = UnitFor(kind);
        if (startLevel == endLevel)
        {
            return FadePlan.Fail(
                $"From and To are the same {what}, so there is nothing to change. Pick two different values.");
        }

        if (seconds < 1)
        {
            return FadePlan.Fail("The time must be at least 1 second.");
        }

        var maxSteps = MaxRampSteps(startLevel, endLevel, seconds);
        // With no step count given, the largest count that fits is used.
        var used = steps ?? maxSteps;
        if (used < 1 || used > maxSteps)
        {
            return FadePlan.Fail(
                maxSteps == 1
                    ? Math.Abs(endLevel - startLevel) <= seconds ? "From and To are only 1 apart, so only 1 step fits." : "With this time only 1 step fits. Try a longer time."
                    : $"Use between 1 and {maxSteps} steps. The unit can only change {what} " +
                      $"once a second, and From and To are only {Math.Abs(endLevel - startLevel)} apart.");
        }

        var actions = new List<TimedAction>();
        if (includeStart)
        {
            actions.Add(new TimedAction(TimeSpan.Zero, [One(kind, context.Channel, startLevel)]));
        }

        for (var n = 1; n <= used; n++)
        {
            // Rounding spreads the level distance over the steps; e.g. 0 to 10 in 4 steps gives 3,
            // 5, 8, 10, and the last step always lands exactly on endLevel.
            var level = startLevel + (int)Math.Round((double)n * (endLevel - startLevel) / used, MidpointRounding.AwayFromZero);
            // Steps are evenly spaced in time, so step n falls at n/used of the total; 10 seconds
            // in 4 steps gives 2.5, 5, 7.5 and 10 seconds.
            var at = TimeSpan.FromSeconds((double)seconds * n / used);
            actions.Add(new TimedAction(at, [One(kind, context.Channel, level)]));
        }

        return FinishFade(context, actions, addPlay, kind, silentLeadIn);
    }

    private static string UnitFor(FadeKind kind) => kind == FadeKind.Pitch ? "pitch" : "volume";

    private static ScriptCommand One(FadeKind kind, string channel, int level) =>
        kind == FadeKind.Pitch ? ScriptCommand.Pitch(channel, level) : ScriptCommand.Volume(channel, level);

    /// <summary>
    /// A repeating back-and-forth between two levels, <paramref name="cycles"/> times,
    /// ending back on the low level. The level changes are spread evenly over each cycle.
    /// </summary>
    public static FadePlan Oscillate(
        FadeContext context,
        int lowLevel,
        int highLevel,
        int stepLevels,
        int cycleSeconds,
        int cycles,
        bool addPlay = false,
        FadeKind kind = FadeKind.Volume,
        bool silentLeadIn = false)
    {
        var unit = UnitFor(kind);
        if (lowLevel >= highLevel)
        {
            return FadePlan.Fail("Low must be lower than High.");
        }

        if (stepLevels < 1)
        {
            return FadePlan.Fail("Step size must be at least 1.");
        }

        if (cycles < 1)
        {
            return FadePlan.Fail("Number of cycles must be at least 1.");
        }

        var range = highLevel - lowLevel;
        // Ceiling division: a range of 10 with step size 3 gives 4 rungs (low+0, +3, +6, +9, then
        // capped at 10).
        var ladder = (range + stepLevels - 1) / stepLevels;

        // Every change takes at least one second, and a cycle climbs the ladder and comes
        // back down, so it needs two seconds per rung.
        var seconds = 2 * ladder;
        if (cycleSeconds < seconds)
        {
            return FadePlan.Fail(
                $"One cycle needs at least {seconds} seconds with this step size, because the " +
                $"unit can only change {unit} once a second. Use a longer cycle or a bigger step size.");
        }

        // Up from low to high (capped at high), then back down without repeating either end,
        // so consecutive cycles join without a repeated level.
        var up = Enumerable.Range(0, ladder + 1).Select(n => Math.Min(lowLevel + (n * stepLevels), highLevel)).ToList();
        // For ladder 1 the down leg is empty, so the pattern is just low, high.
        var pattern = up
            .Concat(up.Skip(1).Take(ladder - 1).Reverse())
            .ToList();

        var actions = new List<TimedAction>();
        // Each rung up and each rung down gets an equal share of the cycle; a 12-second cycle with
        // 3 rungs puts a change every 2 seconds.
        var moment = (double)cycleSeconds / (2 * ladder);
        var step = 0;
        for (var c = 0; c < cycles; c++)
        {
            foreach (var level in pattern)
            {
                actions.Add(new TimedAction(TimeSpan.FromSeconds(step * moment), [One(kind, context.Channel, level)]));
                step++;
            }
        }

        // Closes the last cycle on the low level, at the time the next cycle would have started.
        actions.Add(new TimedAction(TimeSpan.FromSeconds(step * moment), [One(kind, context.Channel, lowLevel)]));

        return FinishFade(context, actions, addPlay, kind, silentLeadIn);
    }

    /// <summary>
    /// Turns a list of absolute <see cref="TimedAction"/>s into the final script shared by
    /// both fade builders: works out where the sound is played, lifts an opening volume into
    /// the lead-in, adds a PLAY when one is added, and checks the result against the unit's
    /// step cap.
    /// </summary>
    private static FadePlan FinishFade(
        FadeContext context,
        List<TimedAction> actions,
        bool addPlay,
        FadeKind kind = FadeKind.Volume,
        bool silentLeadIn = false)
    {
        var isPitch = kind == FadeKind.Pitch;
        if (isPitch && context.PitchPlacement == FadePlacement.Unavailable)
        {
            return FadePlan.Fail(
                $"A pitch changes a sound while it plays. Choose a sound for {context.ChannelName} first, then add the glide.");
        }

        var placement = isPitch
            ? context.PitchPlacement switch
            {
                FadePlacement.PlayBelow => FadePlacement.PlayBelow,
                FadePlacement.CanAddPlay => FadePlacement.AddedPlay,
                _ => FadePlacement.None
            }
            : context.Placement == FadePlacement.CanAddPlay
                ? (addPlay ? FadePlacement.AddedPlay : FadePlacement.None)
                : context.Placement;

        // Volume changes keep a gap after the play: the seconds already elapsed since an earlier
        // PLAY when known, otherwise 1; pitch gets no gap.
        var safetyGap = isPitch
            ? 0L
            : placement switch
            {
                FadePlacement.PlayingAbove => context.SecondsSincePlay ?? 1,
                FadePlacement.PlayBelow or FadePlacement.AddedPlay => 1,
                _ => 0L
            };

        ScriptCommand? lead = null;
        // An opening volume at time 0 is lifted out to be applied with the play instead of as a
        // timed step; it still counts as a step below.
        if (!isPitch && placement != FadePlacement.None && actions.Count > 0 && actions[0].At == TimeSpan.Zero && actions[0].Commands is [{ Keyword: "VOLUME" } volume])
        {
            lead = volume;
            actions.RemoveAt(0);
        }

        // Silent lead-in for a pitch glide: the sound starts muted, and the first pitch is
        // paired with the channel's start volume so it becomes audible at that pitch.
        var pitchLeadInFolded = false;
        // Only folds when a play is placed here, the channel has a non-zero start volume and the
        // glide begins at time 0 with a non-zero pitch.
        if (isPitch
            && silentLeadIn
            && (placement is FadePlacement.PlayBelow or FadePlacement.AddedPlay)
            && context.StartLevel is int startLevel && startLevel > 0
            && actions.Count > 0 && actions[0].At == TimeSpan.Zero
            && actions[0].Commands is [{ Keyword: "PITCH" } pitch]
            && int.TryParse(pitch.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pitchValue)
            && pitchValue != 0)
        {
            pitchLeadInFolded = true;
            lead = ScriptCommand.Volume(context.Channel, 0);
            actions[0] = new TimedAction(TimeSpan.Zero, [pitch, ScriptCommand.Volume(context.Channel, startLevel)]);
        }

        var addedPlay = placement == FadePlacement.AddedPlay;
        // The lifted lead and any added PLAY take script steps too, so they count toward the cap
        // before the timeline is built.
        var leadSteps = (lead != null ? 1 : 0) + (addedPlay ? 1 : 0);
        var result = SolraNexTimeline.Build(actions, context.ExistingSteps + leadSteps, StepCap, safetyGap);
        if (result.ExceedsCap)
        {
            return FadePlan.Fail(
                $"That needs {result.StepsNeeded + leadSteps:N0} steps, but this script only has room for {Math.Max(0, StepCap - context.ExistingSteps):N0} more (the unit's limit is {StepCap:N0}).");
        }

        var commands = new List<ScriptCommand>();
        if (addedPlay)
        {
            commands.Add(ScriptCommand.Play(context.Channel));
        }

        commands.AddRange(result.Commands);

        var keyword = isPitch ? "PITCH" : "VOLUME";
        // The lifted volume lead is counted as a change although it is not in the built commands;
        // for pitch the lead is the mute, not a change.
        var changes = result.Commands.Count(c => c.Keyword == keyword) + (lead == null || isPitch ? 0 : 1);
        // The paired start volume sits among the built commands but belongs to the lead-in, so it
        // is not counted as another command.
        var others = result.Commands.Count(c => c.Keyword != keyword) - (pitchLeadInFolded ? 1 : 0);

        return new FadePlan(
            commands,
            changes,
            others,
            result.Duration,
            null,
            lead,
            placement,
            addedPlay,
            kind,
            pitchLeadInFolded);
    }

    /// <summary>
    /// "90", "5:30", "1:05:30" or "5m30s" to seconds.
    /// </summary>
    public static bool TryParseDuration(string text, out int seconds)
    {
        seconds = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        text = text.Trim();

        try
        {
        // NumberStyles.None accepts digits only, so signs, spaces inside and separators fall
        // through to the other forms.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var bare))
        {
            seconds = bare;
            return true;
        }

        var parts = text.Split(':');
        // Every part must be ASCII digits and non-empty, so "5:" or "5:-3" is rejected rather than
        // parsed.
        if (parts.Length is 2 or 3 && parts.All(p => p.Length > 0 && p.All(char.IsAsciiDigit)))
        {
            var numbers = parts.Select(p => long.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            var total = checked(numbers.Length == 2
                ? (numbers[0] * 60) + numbers[1]
                : (numbers[0] * 3600) + (numbers[1] * 60) + numbers[2]);
            // Parts are parsed as long; totals past int.MaxValue are refused, and so is a part
            // too long for a long or a total that overflows one (caught below).
            if (total > int.MaxValue)
            {
                return false;
            }

            seconds = (int)total;
            return true;
        }

        var m = Units.Match(text);
        // The pattern can match an empty or blank string, so at least one unit must be present.
        if (!m.Success || (!m.Groups["h"].Success && !m.Groups["m"].Success && !m.Groups["s"].Success))
        {
            return false;
        }

        var unitTotal = checked(Val("h", 3600) + Val("m", 60) + Val("s", 1));
        if (unitTotal > int.MaxValue)
        {
            return false;
        }

        seconds = (int)unitTotal;
        return true;

        long Val(string group, int unit) => m.Groups[group].Success ? checked(long.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture) * unit) : 0;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Units come in h, m, s order only and are case-insensitive, e.g. "1h 5m", "90 secs" or "2
    /// hours".
    /// </summary>
    private static readonly Regex Units = new(@"^\s*(?:(?<h>\d+)\s*h(?:ours?|rs?)?)?\s*(?:(?<m>\d+)\s*m(?:in(?:ute)?s?)?)?\s*(?:(?<s>\d+)\s*s(?:ec(?:ond)?s?)?)?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
