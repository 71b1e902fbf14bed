/*
 * Checks that RollPlan.ToText splits a stage's seconds among its sounds so that the per-sound
 * times add up exactly to the stage total, with the leftover second going to the first sound.
 */
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class RollPlanTests
{
    [Fact]
    public void ToText_SharesTheStageSecondsOutInFull()
    {
        var stage = new PlannedStage { Stage = new RecipeStage { Action = "Open with howls" }, Seconds = 100 };
        foreach (var name in new[] { "Howl", "Bark", "Yip" })
        {
            stage.Sounds.Add(new PlannedSound(new RecipeSoundEntry { DisplayName = name }, $@"Sounds\C\{name}.wav", ".wav"));
        }
        var plan = new RollPlan { Season = new RecipeSeason { Label = "Winter" }, Knobs = new RollKnobs { Seed = 1234 } };
        plan.Stages.Add(stage);

        var text = plan.ToText();

        // 100 s over 3 sounds is 0:34 + 0:33 + 0:33, matching the stage's 1:40 total.
        Assert.Contains("   - Howl (0:34)", text);
        Assert.Contains("   - Bark (0:33)", text);
        Assert.Contains("   - Yip (0:33)", text);
        // The stage's own total and the plan's overall total both read 1:40, as the plan has a
        // single stage.
        Assert.Contains("   1:40 total,", text);
        Assert.Contains("Total about 1:40.", text);
    }
}
