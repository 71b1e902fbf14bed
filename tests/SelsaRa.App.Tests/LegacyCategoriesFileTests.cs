/*
 * Checks that parsing a legacy categories file groups each id line under the category line above
 * it and counts the lines it can't place.
 */
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class LegacyCategoriesFileTests
{
    [Fact]
    public void Parse_GroupsIdsUnderTheirCategory_AndCountsUnusableLines()
    {
        var parse = LegacyCategoriesFile.Parse(["\uFEFF017 stray", "COYOTE", "001 Howl", "02", "PREY", "114"]);

        // Those two are the leading line, which precedes any category, and "02".
        Assert.Equal(2, parse.UnusableLines);
        Assert.Collection(parse.Categories,
            c => { Assert.Equal("COYOTE", c.Name); Assert.Equal(["001"], c.Ids); },
            c => { Assert.Equal("PREY", c.Name); Assert.Equal(["114"], c.Ids); });
    }
}
