/*
 * Checks the SolraNex timeline arithmetic on hand-built commands: how long each step lasts, how
 * LOOP and END shape a script's total and each step's start, how a long wait splits into
 * unit-sized waits, and how timed actions become commands with inserted waits, late actions and a
 * step cap.
 */
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class SolraNexTimelineTests
{
    /// <summary>
    /// The amount stays text, so unreadable and signed amounts can reach the timeline as a script
    /// line would give them.
    /// </summary>
    private static ScriptCommand Wait(string unit, string amount) =>
        new() { Keyword = "WAIT_" + unit, Identifier = amount, RawLine = $"WAIT_{unit} {amount}" };

    [Fact]
    public void StepDuration_CountsAWaitOutsideTheUnitsRangeAsOneSecond()
    {
        // An hours wait of 5 and a minutes wait written "+5" both fall back to one second, as PLAY
        // does, while END lasts nothing.
        Assert.Equal(
            [TimeSpan.FromHours(4), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(59), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), TimeSpan.Zero],
            new[] { Wait("HOURS", "4"), Wait("HOURS", "5"), Wait("SECONDS", "59"), Wait("MINUTES", "+5"), ScriptCommand.Play("S1"), ScriptCommand.End() }
                .Select(SolraNexTimeline.StepDuration));
    }

    [Fact]
    public void ScriptDurationAndStartTimes_RepeatTheLoopBodyAndStopAtEnd()
    {
        ScriptCommand[] script = [ScriptCommand.Play("S1"), Wait("SECONDS", "2"), ScriptCommand.Loop(3), ScriptCommand.Stop("S1"), ScriptCommand.End(), ScriptCommand.Play("S1")];

        Assert.Equal(TimeSpan.FromSeconds(17), SolraNexTimeline.ScriptDuration(script));
        // STOP starts at 16, so the 13 seconds from LOOP's start hold the repeated body; STOP's
        // second brings END to 17, the total, and the PLAY after END gets no start.
        Assert.Equal([0, 1, 3, 16, 17, null], SolraNexTimeline.StartTimes(script).Select(t => (int?)t?.TotalSeconds));
    }

    [Fact]
    public void WaitSteps_SplitsIntoHoursOfAtMostFourThenMinutesAndSeconds()
    {
        // 20000 seconds is 5 h 33 min 20 s; the hours come out as 4 then 1, since one hours wait
        // above 4 counts as a single second.
        Assert.Equal(["WAIT_HOURS 4", "WAIT_HOURS 1", "WAIT_MINUTES 33", "WAIT_SECONDS 20"], SolraNexTimeline.WaitSteps(20000).Select(c => c.RawLine));
        Assert.Empty(SolraNexTimeline.WaitSteps(0));
    }

    [Fact]
    public void SecondsPlayed_CountsOnlyTheWaitsTheUnitPerforms()
    {
        // Out-of-range or unreadable waits last one second, as StepDuration says.
        Assert.Equal(124, SolraNexTimeline.SecondsPlayed([ScriptCommand.Play("S1"), Wait("HOURS", "5"), Wait("SECONDS", "90"), Wait("SECONDS", "x"), Wait("MINUTES", "2")]));
        Assert.Equal(3, SolraNexTimeline.RepetitionWaitSeconds(TimeSpan.FromSeconds(2.005), 2, 1));
    }

    [Fact]
    public void Build_PutsWaitsBeforeLateCommands_ReportsLateOnes_AndRefusesPastTheCap()
    {
        TimedAction At(double seconds, int level) => new(TimeSpan.FromSeconds(seconds), [ScriptCommand.Volume("S1", level)]);
        TimedAction[] actions = [At(3.4, 3), At(0, 0), At(3, 2)];

        var result = SolraNexTimeline.Build(actions);

        // The 0 s action lasts a second, so a 2 s wait puts the 3 s action on time; it runs to 4
        // s, past 3.4 s, so that action (index 0) comes late and the total is 1+2+1+1 = 5 s.
        Assert.Equal(["VOLUME S1 0", "WAIT_SECONDS 2", "VOLUME S1 2", "VOLUME S1 3"], result.Commands.Select(c => c.RawLine));
        Assert.Equal((TimeSpan.FromSeconds(5), 0), (result.Duration, Assert.Single(result.Late).ActionIndex));

        var full = SolraNexTimeline.Build(actions, existingSteps: 1021);
        // With 1021 steps already there, the four needed ones go over the cap and no commands are
        // built.
        Assert.Equal((true, 4), (full.ExceedsCap, full.StepsNeeded));
        Assert.Empty(full.Commands);
    }
}
