/*
 * Checks that FileNamePrefixStripper.Strip returns a name unchanged unless it begins with exactly
 * two letters and one space.
 */
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class FileNamePrefixStripperTests
{
    [Fact]
    public void Strip_KeepsNamesWithoutALeadingTwoLetterPrefixAndOneSpace()
    {
        foreach (var kept in new[] { "AAA X.wav", "A1 X.wav", "AA  X.wav", "AA", "X AA Y.wav" })
        {
            Assert.Equal(kept, FileNamePrefixStripper.Strip(kept));
        }
    }
}
