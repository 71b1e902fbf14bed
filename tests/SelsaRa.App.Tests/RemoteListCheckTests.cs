/*
 * Checks RemoteListCheck. Compare sets a unit's ordered list against the copy on the remote, and
 * Describe sums up the result in one sentence.
 */
using System.Text;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class RemoteListCheckTests
{
    /// <summary>
    /// Latin-1 turns each character into exactly one byte, including the accented ones.
    /// </summary>
    private static RemoteListResult Compare(string unit, string remote) =>
        RemoteListCheck.Compare("OrderedList.txt", Encoding.Latin1.GetBytes(unit), Encoding.Latin1.GetBytes(remote));

    /// <summary>
    /// List(3) gives "\tS1.wav,1" to "\tS3.wav,3", each ending in CRLF.
    /// </summary>
    private static string List(int count) => string.Concat(Enumerable.Range(1, count).Select(i => $"\tS{i}.wav,{i}\r\n"));

    [Fact]
    public void Compare_AnEqualListIsClean_EvenWhereBytesAboveAsciiDiffer()
    {
        // Line endings and blank lines don't count. é and è differ only in a byte above 0x7F,
        // which the comparison ignores.
        var result = Compare("Coyote\r\n\tCaf\u00e9.wav,1\r\n\r\n", "Coyote\n\tCaf\u00e8.wav,1\n");

        Assert.True(result.IsClean);
        Assert.Equal("The remote's list matches the unit's.", RemoteListCheck.Describe(result).Summary);
    }

    [Fact]
    public void Compare_TellsDamagedMissingAndExtraLines()
    {
        var result = Compare("Coyote\n\tA.wav,1\n\tB.wav,2\n\tC.wav,3\n\tD.wav,4\n\tE.wav,5\n",
                             "Coyote\n\tA.wav,1\n\tZ.wav,9\n\tB.wav,2\n\tC.wav,\n\tE.wav,5\n");

        // C.wav with its number cut off is damaged; Z.wav is extra and D.wav is missing.
        Assert.Equal(new RemoteListDamage("C.wav,3", "C.wav,", true), Assert.Single(result.Damaged));
        Assert.Equal((1, 1, false, false), (result.MissingCount, result.ExtraCount, result.LooksOutOfDate, result.Truncated));
        Assert.Equal("The remote's list has differences: 1 damaged entry, 1 missing, 1 extra.", RemoteListCheck.Describe(result).Summary);
    }

    [Fact]
    public void Compare_TellsACutOffCopyFromAnOutOfDateOne()
    {
        // A copy holding just the first two of eight entries is cut off, with six missing at the
        // tail.
        var cut = Compare(List(8), List(2));
        Assert.Equal((true, false, 6), (cut.Truncated, cut.LooksOutOfDate, cut.TailMissingCount));
        Assert.Equal("The remote's list was cut off.", RemoteListCheck.Describe(cut).Summary);

        // An empty copy is taken as out of date, not cut off.
        var empty = Compare(List(12), "");
        Assert.Equal((false, true), (empty.Truncated, empty.LooksOutOfDate));
        Assert.Equal("The remote's list doesn't match the unit's.", RemoteListCheck.Describe(empty).Summary);

        // Entries after the first three that aren't the unit's mark an out-of-date list, not a
        // cut-off one.
        var twoExtra = Compare(List(12), List(3) + "\tQ.wav,9\r\n\tR.wav,8\r\n");
        Assert.Equal((false, true), (twoExtra.Truncated, twoExtra.LooksOutOfDate));
    }
}
