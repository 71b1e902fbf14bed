/*
 * Checks PitchLimits. A channel's highest pitch follows the sound last chosen for it: 0 for a .32b
 * file, 10 otherwise. Also checks the message shown when a press would pass a limit.
 */
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class PitchLimitsTests
{
    [Fact]
    public void MaxFor_IsZeroOnlyForA32bSound()
    {
        // The .32b test ignores case, surrounding spaces and quotes, and a null sound gets the
        // ordinary limit of 10.
        Assert.Equal([0, 0, 10, 10], new[] { @"Sounds\a.32b", " \"Sounds\\A.32B\" ", @"Sounds\a.wav", null! }.Select(PitchLimits.MaxFor));
    }

    [Fact]
    public void MaxAt_FollowsTheLatestChoiceForTheChannelAtOrBeforeTheStep()
    {
        // Channel names match regardless of case, so the step choosing "s1" replaces S1's .32b
        // sound from index 2 on.
        ScriptCommand[] script = [ScriptCommand.SelectSound("S1", "a.32b"), ScriptCommand.SelectSound("S2", "b.wav"), ScriptCommand.SelectSound("s1", "c.wav")];

        // An index past the end still reads the latest choice.
        Assert.Equal([0, 0, 10, 10], new[] { 0, 1, 2, 99 }.Select(i => PitchLimits.MaxAt(script, i, "S1")));
        // A channel never given a SELECT_SOUND has no sound.
        Assert.Null(PitchLimits.SoundAt(script, 5, "S3"));
        Assert.Equal(10, PitchLimits.MaxAt(script, 0, "S2"));
    }

    [Fact]
    public void AtLimitMessage_NamesTheLimitReached()
    {
        Assert.Equal("Sound 1's pitch is already at its lowest (-10).", PitchLimits.AtLimitMessage("Sound 1", -1, 0));
        Assert.Equal("Sound 1's pitch is already at its highest (10).", PitchLimits.AtLimitMessage("Sound 1", 1, 10));
        // When the highest allowed pitch is 0, the message at the upper limit names the .32b rule
        // instead of the usual range.
        Assert.Equal("Sound 1's sound is a .32b file, so its pitch can't go above 0 (normal).", PitchLimits.AtLimitMessage("Sound 1", 1, 0));
    }
}
