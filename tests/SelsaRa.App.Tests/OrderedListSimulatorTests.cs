/*
 * Checks OrderedListSimulator.Predict. It takes a playlist's text and an ordered list's text. It
 * predicts the lines the ordered list should hold, how many lines the playlist has and where
 * matching stopped.
 */
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class OrderedListSimulatorTests
{
    [Fact]
    public void Predict_MatchesSoundsInsideTheirFolder_AndStopsAtTheFirstUnmatchedSound()
    {
        // Howl.wav under Coyote does not count as a match for a Howl.wav under Fox, so matching
        // stops partway through Fox. Coyote's line keeps only its first field after the name,
        // dropping the extra ",x".
        var prediction = OrderedListSimulator.Predict(
            "Coyote\r\n\tHowl.wav\r\nFox\r\n\tBark.wav\r\n\tHowl.wav\r\n\tBark.wav\r\n",
            "Coyote\r\n\tHowl.wav,7,x\r\nFox\r\n\tBark.wav,8\r\n");

        Assert.Equal(["Coyote", "\tHowl.wav,7", "Fox", "\tBark.wav,8"], prediction.Lines);
        Assert.Equal((6, 5), (prediction.PlaylistLines, prediction.StoppedAtPlaylistLine));
    }

    [Fact]
    public void Predict_SwapsSeparatorsAndShortensLongSoundNames()
    {
        // A 40-character stem is expected in the list cut to 31 characters followed by "*.wav".
        var longName = new string('x', 40);
        var shortened = new string('x', 31) + "*.wav";

        var prediction = OrderedListSimulator.Predict(
            $"Cat\n\ta,b.v1.wav\n\t{longName}.wav\n{longName}\n",
            $"Cat\n\ta_b_v1.wav,1\n\t{shortened},2\n");

        // Commas and dots in the stem become underscores, so a,b.v1 turns into a_b_v1. The
        // top-level line after the sounds is kept with no number, and no stop is reported because
        // every sound matched.
        Assert.Equal(["Cat", "\ta_b_v1.wav,1", $"\t{shortened},2", longName], prediction.Lines);
        Assert.Null(prediction.StoppedAtPlaylistLine);
    }
}
