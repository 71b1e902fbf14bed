using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class FileNamePrefixStripperTests
{
    [Fact]
    public void Strip_DropsOnlyALeadingTwoLetterPrefixFollowedByOneSpace()
    {
        Assert.Equal("2010 ALASKAN.WAV", FileNamePrefixStripper.Strip("AA 2010 ALASKAN.WAV"));
        Assert.Equal("Cd Ef.wav", FileNamePrefixStripper.Strip("ab Cd Ef.wav"));
        foreach (var kept in new[] { "AAA X.wav", "A1 X.wav", "AA  X.wav", "AA", "X AA Y.wav" })
        {
            Assert.Equal(kept, FileNamePrefixStripper.Strip(kept));
        }
    }
}
