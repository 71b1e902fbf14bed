/*
 * Checks SolraNexFade's calculations without the editor: converting between percent and volume
 * level, how many ramp steps fit, the ramp and oscillation plans along with their refusals, and
 * duration parsing. Ctx builds a FadeContext for Sound 1 on S1, and only placement, pitch
 * placement, existing steps and start volume vary. Lines joins a plan's commands with "|" so that
 * a whole plan can be compared as one string.
 */
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class SolraNexFadeTests
{
    /// <summary>
    /// existing is the number of steps already in the script, and start is the volume to restore
    /// after a silent lead-in.
    /// </summary>
    private static FadeContext Ctx(FadePlacement placement = FadePlacement.None, FadePlacement pitch = FadePlacement.Unavailable, int existing = 0, int? start = null)
        => new("S1", "Sound 1", start, existing, placement, null, pitch, 0, 10);

    private static string Lines(FadePlan plan) => string.Join("|", plan.Commands.Select(c => c.RawLine));

    [Fact]
    public void LevelScale_RoundsHalfAwayFromZero_AndRampStepsKeepBothLimits()
    {
        // 13 of 40 is 32.5 percent, which rounds to 33.
        Assert.Equal(33, SolraNexFade.LevelToPercent(13));
        // 1.25 percent of 40 is 0.5, which rounds to 1. 101 clamps to 40 and -5 clamps to 0.
        Assert.Equal([1, 40, 0], new[] { 1.25, 101, -5 }.Select(SolraNexFade.PercentToLevel));
        // 0 to 10 in 4 s allows 4 steps (limited by time). 10 to 0 in 30 s allows 10 steps
        // (limited by distance). A negative time allows none.
        Assert.Equal([4, 10, 0], new[] { SolraNexFade.MaxRampSteps(0, 10, 4), SolraNexFade.MaxRampSteps(10, 0, 30), SolraNexFade.MaxRampSteps(0, 10, -3) });
    }

    [Fact]
    public void Ramp_SpreadsLevelsAndTimesEvenly_WithWaitsBetween()
    {
        // Four steps from 0 to 10 give levels 0, 2.5, 5, 7.5 and 10, which round half away from
        // zero to 0, 3, 5, 8 and 10.
        var plan = SolraNexFade.Ramp(Ctx(), 0, 10, 10, 4, includeStart: true);

        Assert.Null(plan.Error);
        Assert.Equal("VOLUME S1 0|WAIT_SECONDS 2|VOLUME S1 3|WAIT_SECONDS 1|VOLUME S1 5|WAIT_SECONDS 2|VOLUME S1 8|WAIT_SECONDS 1|VOLUME S1 10", Lines(plan));
        Assert.Equal((5, 4, TimeSpan.FromSeconds(11)), (plan.ChangeSteps, plan.WaitSteps, plan.Duration));
    }

    [Fact]
    public void Ramp_LiftsTheOpeningVolumeBeforeAnAddedPlay_AndFoldsAPitchLeadIn()
    {
        // With addPlay, the opening level moves into RowBeforePlay, ahead of the added Play.
        // TotalSteps counts that Play along with the three changes.
        var added = SolraNexFade.Ramp(Ctx(FadePlacement.CanAddPlay), 0, 2, 2, null, includeStart: true, addPlay: true);
        Assert.Equal("PLAY S1|VOLUME S1 1|VOLUME S1 2", Lines(added));
        Assert.Equal(("VOLUME S1 0", FadePlacement.AddedPlay, 3, 4), (added.RowBeforePlay?.RawLine, added.Placement, added.ChangeSteps, added.TotalSteps));

        var notAdded = SolraNexFade.Ramp(Ctx(FadePlacement.CanAddPlay), 0, 2, 2, null, includeStart: true);
        Assert.Equal("VOLUME S1 0|VOLUME S1 1|VOLUME S1 2", Lines(notAdded));
        Assert.Null(notAdded.RowBeforePlay);

        // The silent lead-in puts volume 0 before the Play, sets the first pitch, restores volume
        // 20, then glides on with no waits.
        var glide = SolraNexFade.Ramp(Ctx(pitch: FadePlacement.CanAddPlay, start: 20), -2, 0, 2, null, includeStart: true, kind: FadeKind.Pitch, silentLeadIn: true);
        Assert.Equal("PLAY S1|PITCH S1 -2|VOLUME S1 20|PITCH S1 -1|PITCH S1 0", Lines(glide));
        Assert.Equal(("VOLUME S1 0", true, 3, 0), (glide.RowBeforePlay?.RawLine, glide.LeadIn, glide.ChangeSteps, glide.WaitSteps));
    }

    [Fact]
    public void RampAndOscillate_RefuseWhatTheUnitCannotDo()
    {
        Assert.Contains("nothing to change", SolraNexFade.Ramp(Ctx(), 5, 5, 10, null, false).Error);
        Assert.Equal("The time must be at least 1 second.", SolraNexFade.Ramp(Ctx(), 0, 5, 0, null, false).Error);
        // Five steps were asked for, but 4 seconds allows at most 4.
        Assert.Equal("Use between 1 and 4 steps. The unit can only change volume once a second, and From and To are only 10 apart.",
            SolraNexFade.Ramp(Ctx(), 0, 10, 4, 5, false).Error);
        // One level apart is not cured by a longer time.
        Assert.Equal("From and To are only 1 apart, so only 1 step fits.", SolraNexFade.Ramp(Ctx(), 20, 21, 30, 2, false).Error);
        Assert.Equal("With this time only 1 step fits. Try a longer time.", SolraNexFade.Ramp(Ctx(), 0, 10, 1, 2, false).Error);
        Assert.StartsWith("A pitch changes a sound while it plays. Choose a sound for Sound 1 first",
            SolraNexFade.Ramp(Ctx(), 0, 2, 2, null, false, kind: FadeKind.Pitch).Error);
        // With 1023 steps already present, the 11 more this ramp needs are refused.
        Assert.StartsWith("That needs 11 steps", SolraNexFade.Ramp(Ctx(existing: 1023), 0, 10, 10, null, true).Error);

        Assert.Equal("Low must be lower than High.", SolraNexFade.Oscillate(Ctx(), 5, 5, 1, 10, 1).Error);
        Assert.Equal("Step size must be at least 1.", SolraNexFade.Oscillate(Ctx(), 0, 5, 0, 10, 1).Error);
        Assert.Equal("Number of cycles must be at least 1.", SolraNexFade.Oscillate(Ctx(), 0, 5, 1, 10, 0).Error);
        // Low 0, high 10 and a step of 3 give 8 changes per cycle (0 3 6 9 10 9 6 3), so 7 seconds
        // is too short.
        Assert.StartsWith("One cycle needs at least 8 seconds", SolraNexFade.Oscillate(Ctx(), 0, 10, 3, 7, 1).Error);
    }

    [Fact]
    public void Oscillate_ClimbsCappedAtHigh_ComesBackWithoutRepeats_AndEndsLow()
    {
        // Each cycle climbs by 3 and is capped at 10. The way back skips the 10 it just reached,
        // and the two cycles share the 0 between them.
        var plan = SolraNexFade.Oscillate(Ctx(), 0, 10, 3, 8, 2);

        Assert.Equal("0 3 6 9 10 9 6 3 0 3 6 9 10 9 6 3 0", string.Join(" ", plan.Commands.Select(c => c.Value)));
        Assert.All(plan.Commands, c => Assert.Equal("VOLUME", c.Keyword));
    }

    [Fact]
    public void TryParseDuration_ReadsEachForm_AndReturnsFalseOnBadOrHugeInput()
    {
        // The forms cover bare seconds, m:s, h:m:s, unit letters, a unit word, and spaces around
        // the parts.
        foreach (var (text, expected) in new[] { ("90", 90), ("5:30", 330), ("1:05:30", 3930), ("5m30s", 330), ("2 hours", 7200), (" 1h 5m ", 3900) })
        {
            Assert.True(SolraNexFade.TryParseDuration(text, out var seconds), text);
            Assert.Equal(expected, seconds);
        }

        // A part too long for a long, or a total that wraps one, is refused rather than thrown or wrapped.
        foreach (var text in new[] { "", "5:", "5s 1m", "596524:00:00",
                     "99999999999999999999:00", "99999999999999999999s", "9999999999999999:00:00" })
        {
            Assert.False(SolraNexFade.TryParseDuration(text, out _), text);
        }
    }
}
