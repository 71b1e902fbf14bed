/*
 * Tests DeviceFileCopy.CopyFileWithProgress in two cases. The first copies a file and checks every
 * byte arrives, with progress reports that never decrease and end at 1.0. The second checks that a
 * source that cannot be opened leaves an existing destination untouched.
 */
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class DeviceFileCopyTests
{
    /// <summary>
    /// Keeps each reported progress value in arrival order, so the test can read the last value and
    /// check the whole sequence.
    /// </summary>
    private sealed class Reports : List<double>, IProgress<double>
    {
        public void Report(double value) => Add(value);
    }

    [Fact]
    public void CopyFileWithProgress_CopiesEveryByte_AndReportsUpToOne()
    {
        using var dir = new TempDir();
        // The 200,000 bytes cycle through 0 to 255 because the cast wraps i, so the copy has
        // content that is not uniform.
        var data = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        var source = dir.Write("a.wav", data);
        var reports = new Reports();

        DeviceFileCopy.CopyFileWithProgress(source, dir.PathOf("b.wav"), reports);

        Assert.Equal(data, File.ReadAllBytes(dir.PathOf("b.wav")));
        Assert.Equal(1.0, reports[^1]);
        // Sorting the reports and comparing them with the originals passes only if progress never
        // went backwards.
        Assert.Equal(reports.Order(), reports);
    }

    [Fact]
    public void CopyFileWithProgress_WhenTheSourceCannotBeOpened_LeavesTheExistingDestination()
    {
        using var dir = new TempDir();
        var destination = dir.Write("b.wav", "keep");

        // Nothing was written to the destination, so nothing there is deleted.
        Assert.ThrowsAny<IOException>(() => DeviceFileCopy.CopyFileWithProgress(dir.PathOf("missing.wav"), destination, new Reports()));
        Assert.Equal("keep", File.ReadAllText(destination));
    }
}
