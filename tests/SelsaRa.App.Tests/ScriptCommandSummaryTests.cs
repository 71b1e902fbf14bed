/*
 * Checks ScriptCommandSummary.Describe on lines parsed by PhScriptFormat.ParseLine. The first
 * element is a plain-language summary. The second names the sound slot and, for a chosen file, the
 * folders above it joined with " > ". Lines it can't read come back as their raw text.
 */
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class ScriptCommandSummaryTests
{
    /// <summary>
    /// ParseLine's result is taken with ! since every line used here parses to a command.
    /// </summary>
    private static (string, string?) Describe(string line) => ScriptCommandSummary.Describe(PhScriptFormat.ParseLine(line)!);

    [Fact]
    public void Describe_ChooseNamesTheFileAndItsMenu()
    {
        Assert.Equal(("Choose sound: Howl", "Sound 1 · Coyote > Pups"), Describe(@"SELECT_SOUND S1 ""Sounds\Coyote\Pups\Howl.wav"""));
        // A file named only ".wav" keeps the extension as its name, and a file directly under
        // Sounds has no folders, so only the slot is given. The slot letter is read in either
        // case.
        Assert.Equal(("Choose sound: .wav", "Sound 2"), Describe(@"SELECT_SOUND s2 ""Sounds\.wav"""));
    }

    [Fact]
    public void Describe_ReadsSlotsCountsAndSignedPitch_OrFallsBackToTheRawLine()
    {
        string[] lines = ["PLAY s2", "PITCH S1 4", "PITCH S1 -3", "VOLUME S1 12", "WAIT_SECONDS 1", "WAIT_MINUTES 5", "LOOP 1", "END",
                          "MONO_STEREO_MODE SEP_MONO", "DECOY_1_ON_OFF on", "DECOY_1_SPEED MED-FAST", "PLAY S3", "VOLUME S1 1,000", "DECOY_1_ON_OFF MAYBE", "FOO  BAR "];
        // PLAY S3, a volume written with a comma, an unknown decoy state and an unknown command
        // all come back as their raw text, with the last one's trailing space trimmed.
        Assert.Equal(
            ["Play sound 2", "Set sound 1 pitch to +4", "Set sound 1 pitch to -3", "Set sound 1 volume to 12", "Wait 1 second", "Wait 5 minutes",
             "Repeat the steps above 1 more time", "End of script", "Audio mode: Separate mono", "Decoy 1: on", "Decoy 1 speed: Med-fast",
             "PLAY S3", "VOLUME S1 1,000", "DECOY_1_ON_OFF MAYBE", "FOO  BAR"],
            lines.Select(l => Describe(l).Item1));
    }
}
