/*
 * Checks how the legacy unit scanner, given a folder and a unit profile from LegacyUnitCatalog,
 * finds the unit's storage folder, lists its files with sizes, and picks a categories file by that
 * profile's rule. Each test builds files in a temporary directory and compares the outcomes across
 * several profiles.
 */
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class LegacyUnitScannerTests
{
    /// <summary>
    /// Single throws if the catalog has no profile with that label, or more than one.
    /// </summary>
    private static LegacyUnitProfile Unit(string label) => LegacyUnitCatalog.All.Single(u => u.Label == label);

    [Fact]
    public void Scan_UsesTheFirstFolderHoldingSoundShapedFiles()
    {
        using var dir = new TempDir();
        dir.Write("readme.txt", "x");
        dir.Write("Sounds/001 Howl.wav", "RIFF");
        dir.Write("Sounds/notes.txt", "");

        var scan = LegacyUnitScanner.Scan(dir.Root, Unit("X2S"))!;
        Assert.Equal(dir.PathOf("Sounds"), scan.StorageRoot);
        // Every file in that folder is listed, not only the sound-shaped ones, each with its
        // length in bytes: "RIFF" gives 4.
        Assert.Equal([new LegacySourceFile("001 Howl.wav", 4), new LegacySourceFile("notes.txt", 0)], scan.Files.OrderBy(f => f.Name));

        // Other profiles find nothing here: X24 from the root, and XWAVE even when given the
        // Sounds folder itself.
        Assert.Null(LegacyUnitScanner.Scan(dir.Root, Unit("X24")));
        Assert.Null(LegacyUnitScanner.Scan(dir.PathOf("Sounds"), Unit("XWAVE")));
    }

    [Fact]
    public void Scan_PicksTheCategoriesFileByTheUnitsRule_SkippingOnesWithoutIds()
    {
        using var dir = new TempDir();
        dir.Write("001 Howl.wav", "");
        dir.Write("categori1.txt", "ONE\n001\n");
        dir.Write("categories.txt", "EXACT\n001\n");
        dir.Write("zz.txt", "EMPTY\n");
        dir.Write("d.txt", "DEE\n001\n");
        // Path.GetFileName passes a null path through, so a scan that picks no file yields null.
        string? Chosen(string label) => Path.GetFileName(LegacyUnitScanner.Scan(dir.Root, Unit(label))!.CategoriesFilePath);

        Assert.Equal("categories.txt", Chosen("X24"));
        Assert.Equal("categories.txt", Chosen("BS1"));
        Assert.Equal("d.txt", Chosen("X1"));
        Assert.Null(Chosen("XR6"));

        // Once categories.txt has no id line, X24 falls back to categori1.txt, while BS1, which
        // took categories.txt before, now picks nothing.
        dir.Write("categories.txt", "EXACT\n");
        Assert.Equal("categori1.txt", Chosen("X24"));
        Assert.Null(Chosen("BS1"));
    }
}
