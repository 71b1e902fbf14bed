/*
 * Checks ScriptNarrator.Analyze and FindIssues, which read a list of ScriptCommand steps. They
 * report mistakes as issues and softer advice as tips, give a verdict counting the issues, and
 * write a numbered, timed narrative. Issues come back in the order these tests assert. Analyze can
 * also take each chosen sound's length, keyed by its SelectSound command, which lets it time stops
 * and repeats against the sound.
 */
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class ScriptNarratorTests
{
    /// <summary>
    /// Marks a SelectSound command as choosing a stereo sound, which the overlap check in
    /// FindIssues reports on.
    /// </summary>
    private static ScriptCommand Stereo(ScriptCommand command)
    {
        command.IsStereoSound = true;
        return command;
    }

    [Fact]
    public void Analyze_CallsAnEmptyScriptEmpty()
    {
        var analysis = ScriptNarrator.Analyze([]);
        Assert.Equal((false, true, "This script is empty.", "There are no steps yet."), (analysis.HasIssues, analysis.IsEmpty, analysis.Verdict, analysis.Narrative));
    }

    [Fact]
    public void Analyze_FindsPitchWaitStopEndAndUnplayedSoundMistakes()
    {
        var analysis = ScriptNarrator.Analyze(
        [
            ScriptCommand.SelectSound("S1", @"Sounds\C\x.32b"), ScriptCommand.Volume("S1", 20), ScriptCommand.Pitch("S1", 3),
            ScriptCommand.Play("S1"), ScriptCommand.Wait("HOURS", 5), ScriptCommand.SelectSound("S2", @"Sounds\C\y.wav"),
            ScriptCommand.Stop("S2"), ScriptCommand.End(), ScriptCommand.Play("S1"),
        ]);

        Assert.Equal("6 things to check", analysis.Verdict);
        Assert.Collection(analysis.Issues,
            i => Assert.StartsWith("Sound 1's pitch is set to 3, but its sound is a .32b file", i),
            i => Assert.StartsWith("Sound 1's pitch is changed before it is played", i),
            i => Assert.StartsWith("A Wait of 5 hours is outside what the unit accepts (1 to 4 hours)", i),
            i => Assert.StartsWith("Sound 2 is stopped before it is ever played", i),
            i => Assert.StartsWith("1 step after \"End of script\" will never run", i),
            i => Assert.StartsWith("Sound 2 has a sound chosen but is never played", i));
        // Tips stays empty here. Sound 1 has a Volume step and Sound 2 is never played, so neither
        // gets the missing-Volume tip seen in the last test.
        Assert.Empty(analysis.Tips);
    }

    [Fact]
    public void FindIssues_FindsStereoOverlapShortStopAndBadRepeats()
    {
        var issues = ScriptNarrator.FindIssues(
        [
            Stereo(ScriptCommand.SelectSound("S1", @"Sounds\a.wav")), ScriptCommand.Volume("S1", 10),
            ScriptCommand.SelectSound("S2", @"Sounds\b.wav"), ScriptCommand.Volume("S2", 10),
            ScriptCommand.Play("S1"), ScriptCommand.Play("S2"), ScriptCommand.Stop("S1"), ScriptCommand.Loop(0), ScriptCommand.Loop(3),
        ]);

        // Each step takes one second on the timeline: Play S1 and Play S2 are back to back, so
        // they overlap. Stop S1 comes two steps after Play S1, which gives the 2-second figure.
        Assert.Collection(issues,
            i => Assert.StartsWith("Sound 1 and Sound 2 play at the same time, and Sound 1's sound is stereo.", i),
            i => Assert.StartsWith("Sound 1 is stopped only 2 seconds after it starts.", i),
            i => Assert.StartsWith("A Repeat of 0 is outside what the unit accepts", i),
            i => Assert.StartsWith("This Repeat has nothing above it to repeat.", i),
            i => Assert.StartsWith("This script has more than one Repeat.", i));
    }

    [Fact]
    public void Analyze_WithSoundLengths_HintsACutOffStop_AndTimesTheNarrative()
    {
        var select = ScriptCommand.SelectSound("S1", @"Sounds\x.wav");
        var analysis = ScriptNarrator.Analyze(
            [select, ScriptCommand.Play("S1"), ScriptCommand.Wait("SECONDS", 10), ScriptCommand.Stop("S1"), ScriptCommand.Loop(2)],
            new Dictionary<ScriptCommand, TimeSpan> { [select] = TimeSpan.FromSeconds(30) });

        // Traced timeline: Choose at 0:00, Play at 0:01, the 10-second Wait runs from 0:02, Stop
        // at 0:12. The 30-second sound is stopped 11 seconds after it starts, so 19 seconds are
        // cut. Sound 1 has no Volume step, which adds the first tip.
        Assert.Equal(
        [
            "Sound 1 has no Volume step, so it plays at whatever level the unit already has for it (it may be silent). Add a Volume step before its Play to be sure it is heard.",
            "Sound 1 is 30 seconds long but is stopped after 11 seconds, so the last 19 seconds is cut off. Wait 30 seconds before the Stop to hear it all.",
        ], analysis.Tips);
        Assert.Contains("1. [0:00:00] Choose sound: x (30 seconds long)", analysis.Narrative);
        Assert.Contains("4. [0:00:12] Stop sound 1", analysis.Narrative);
        // One pass of steps 1 to 4 plus the Repeat step is 14 seconds (0:00 to 0:14). Two more
        // passes add 28 seconds, so the repeats end at 0:42.
        Assert.Contains("5. [0:00:13] Repeat steps 1 to 4 2 more times (3 plays in all). Each pass takes 14 seconds; the repeats end at 0:00:42.", analysis.Narrative);
        Assert.Contains("The script ends at 0:00:42.", analysis.Narrative);
    }
}
