using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class NameTidyPlanTests
{
    [Fact]
    public void Result_SucceedsOnlyWithNoFailureOfAnyKind_AndPlanCountsOneStepPerRenameAndScriptPlusTheWrite()
    {
        var ok = new NameTidyResult(3, [], 1, 0, 2, null, false);
        Assert.True(ok.Succeeded);
        Assert.All(new[] { ok with { Failures = ["x"] }, ok with { ScriptFailures = 1 }, ok with { PlaylistError = "e" }, ok with { UnitGone = true } },
            r => Assert.False(r.Succeeded));

        var plan = new NameTidyPlan([new NameRename("/a", "/b", "a", "b"), new NameRename("/c", "/d", "c", "d")], [], 5, 3, 4, false);
        Assert.Equal(6, plan.TotalSteps);
    }
}
