/*
 * Converts script commands into time: how long each step and a whole script last, when each step
 * starts, and which WAIT steps place timed actions at given seconds. Any non-wait step, and any
 * wait whose number is out of range, counts as one Dwell. ScriptDuration and StartTimes treat a
 * LOOP the same way: it repeats the steps since the previous LOOP. Build sorts actions by time,
 * fills the gaps with WaitSteps and reports actions that start late.
 */
using System.Globalization;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

public static class SolraNexTimeline
{
    public const int DwellSeconds = 1;
    public const int MaxSteps = 1024;

    private static readonly TimeSpan Dwell = TimeSpan.FromSeconds(DwellSeconds);

    /// <summary>
    /// END lasts nothing. A wait whose number is not a plain unsigned integer within range counts
    /// as one Dwell, like any other step; for example, WAIT_HOURS 5 lasts one second.
    /// </summary>
    public static TimeSpan StepDuration(ScriptCommand command) => command.Keyword switch
    {
        "END" => TimeSpan.Zero,
        "WAIT_SECONDS" => BoundedWait(command, 1, 59, TimeSpan.FromSeconds(1)),
        "WAIT_MINUTES" => BoundedWait(command, 1, 59, TimeSpan.FromMinutes(1)),
        "WAIT_HOURS" => BoundedWait(command, 1, 4, TimeSpan.FromHours(1)),
        _ => Dwell
    };

    private static TimeSpan BoundedWait(ScriptCommand command, int minimum, int maximum, TimeSpan unit) =>
        int.TryParse(command.Identifier, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value >= minimum && value <= maximum
            ? unit * value
            : Dwell;

    /// <summary>
    /// The steps since the last LOOP form its body, and a LOOP with count n plays that body plus
    /// its own Dwell n+1 times. For example, a 12 s body with LOOP 2 gives (12+1)*3 = 39 s. The
    /// walk stops at END, and steps after the last LOOP count once.
    /// </summary>
    public static TimeSpan ScriptDuration(IReadOnlyList<ScriptCommand> commands)
    {
        var total = TimeSpan.Zero;
        var currentLoopBody = TimeSpan.Zero;
        foreach (var command in commands)
        {
            if (command.Keyword == "END") break;
            if (command.Keyword == "LOOP")
            {
                var repetitions = int.TryParse(command.Identifier, out var value) ? value : 1;
                total += (currentLoopBody + Dwell) * (repetitions + 1);
                currentLoopBody = TimeSpan.Zero;
                continue;
            }

            currentLoopBody += StepDuration(command);
        }

        return total + currentLoopBody;
    }

    // Each command's start offset, in the same walk as ScriptDuration. Only the
    // first pass through a loop gets a timestamp; the LOOP itself adds
    // Dwell plus its repeated body.
    public static TimeSpan?[] StartTimes(IReadOnlyList<ScriptCommand> commands)
    {
        var starts = new TimeSpan?[commands.Count];
        var total = TimeSpan.Zero;
        var currentLoopBody = TimeSpan.Zero;
        for (var i = 0; i < commands.Count; i++)
        {
            var command = commands[i];
            // Every step, END included, gets the time at which it would start; entries after END
            // stay null.
            starts[i] = total;
            if (command.Keyword == "END") break;
            if (command.Keyword == "LOOP")
            {
                var repetitions = int.TryParse(command.Identifier, out var value) ? value : 1;
                // The body was already added once while it was walked, so this adds only the
                // LOOP's Dwell and n repeats. For a 12 s body and LOOP 2 that is 12 + 1 + 13*2 =
                // 39, which matches ScriptDuration.
                total += Dwell + (currentLoopBody + Dwell) * repetitions;
                currentLoopBody = TimeSpan.Zero;
                continue;
            }

            var duration = StepDuration(command);
            total += duration;
            currentLoopBody += duration;
        }

        return starts;
    }

    /// <summary>
    /// Splits a span into valid waits: hours in chunks of at most 4, then one minutes step and one
    /// seconds step, each under 60. For example, 18123 s gives HOURS 4, HOURS 1, MINUTES 2, SECONDS
    /// 3; zero or less gives no steps.
    /// </summary>
    public static List<ScriptCommand> WaitSteps(long seconds)
    {
        var commands = new List<ScriptCommand>();
        while (seconds >= 3600)
        {
            var hours = (int)Math.Min(4, seconds / 3600);
            commands.Add(ScriptCommand.Wait("HOURS", hours));
            seconds -= hours * 3600L;
        }
        if (seconds >= 60)
        {
            var minutes = (int)(seconds / 60);
            commands.Add(ScriptCommand.Wait("MINUTES", minutes));
            seconds -= minutes * 60L;
        }
        if (seconds > 0) commands.Add(ScriptCommand.Wait("SECONDS", (int)seconds));
        return commands;
    }

    /// <summary>
    /// Unlike StepDuration, END and every other non-wait step count as one second here. Wait
    /// lengths are truncated to whole seconds.
    /// </summary>
    public static long SecondsPlayed(IEnumerable<ScriptCommand> stepsFromPlay)
    {
        long played = 0;
        foreach (var command in stepsFromPlay)
            played += command.Keyword switch
            {
                "WAIT_SECONDS" or "WAIT_MINUTES" or "WAIT_HOURS" => (long)StepDuration(command).TotalSeconds,
                _ => DwellSeconds
            };
        return played;
    }

    /// <summary>
    /// Subtracting 0.01 before rounding up stops float noise just above a whole second from adding
    /// a second. For example, 2.5 s played 3 times gives ceil(7.49) = 8, and 3 s already played
    /// leaves 5. The result can be negative.
    /// </summary>
    public static long RepetitionWaitSeconds(TimeSpan soundLength, int repetitions, long secondsAlreadyPlayed) =>
        (long)Math.Ceiling(soundLength.TotalSeconds * repetitions - 0.01) - secondsAlreadyPlayed;

    public static TimelineResult Build(IEnumerable<TimedAction> actions, int existingSteps = 0, int maxSteps = MaxSteps, long startElapsedSeconds = 0)
    {
        var ordered = new List<(int order, TimedAction action)>();
        var order = 0;
        foreach (var timedAction in actions) ordered.Add((order++, timedAction));
        // List.Sort is not stable, so actions with equal times fall back to their input order.
        ordered.Sort((x, y) =>
        {
            var at = x.action.At.CompareTo(y.action.At);
            return at == 0 ? x.order.CompareTo(y.order) : at;
        });

        var commands = new List<ScriptCommand>();
        var late = new List<TimelineLate>();
        var elapsed = Math.Max(0L, startElapsedSeconds);
        foreach (var (index, action) in ordered)
        {
            // Rounded to whole seconds - WAIT_SECONDS takes a whole number.
            var target = (long)Math.Round(Math.Max(0, action.At.TotalSeconds), MidpointRounding.AwayFromZero);

            if (target > elapsed)
            {
                commands.AddRange(WaitSteps(target - elapsed));
                elapsed = target;
            }
            else if (target < elapsed)
            {
                // A recording is not interrupted because the previous one ran long;
                // the next one begins as soon as the unit can play it.
                late.Add(new TimelineLate(index, action.At, TimeSpan.FromSeconds(elapsed)));
            }

            foreach (var command in action.Commands)
            {
                commands.Add(command);
                // Only non-wait commands advance the clock, by one second each; waits inside an
                // action are not counted.
                elapsed += IsWait(command) ? 0 : DwellSeconds;
            }
        }

        // When the budget is exceeded, no commands are returned, but the would-be count, end time
        // and late list still are.
        if (existingSteps + commands.Count > maxSteps)
            return new TimelineResult([], TimeSpan.FromSeconds(elapsed), true, commands.Count, late);
        return new TimelineResult(commands, TimeSpan.FromSeconds(elapsed), false, commands.Count, late);
    }

    private static bool IsWait(ScriptCommand command) =>
        command.Keyword is "WAIT_SECONDS" or "WAIT_MINUTES" or "WAIT_HOURS";
}
