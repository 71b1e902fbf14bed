/*
 * Checks DeviceProfileCatalog.TryMatch against folders under a temporary directory that serve as
 * drive roots. Each folder's name varies the label and its files vary what the drive holds, and
 * the test expects either a model's profile or no match.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Tests;

public class DeviceProfileCatalogTests
{
    // Off Windows a drive's volume label is its mount path, so a folder's name stands in for the label.
    private static DeviceProfile? Match(TempDir dir, string label, params string[] files)
    {
        var root = Directory.CreateDirectory(dir.PathOf(label)).FullName;
        // Each listed file is written empty, so only its presence counts.
        foreach (var file in files) dir.Write(Path.Combine(label, file), "");
        return DeviceProfileCatalog.TryMatch(new DriveInfo(root), out var profile) ? profile : null;
    }

    [Fact]
    public void TryMatch_FindsTheModelInTheLabel_AndPassesOverALegacyUnit()
    {
        using var dir = new TempDir();

        Assert.Same(DeviceProfileCatalog.X360, Match(dir, "UNIT x360"));
        Assert.Same(DeviceProfileCatalog.X48, Match(dir, "X48 CARD"));
        // When a label names both X48 and X360, X360 is the match.
        Assert.Same(DeviceProfileCatalog.X360, Match(dir, "X48 X360"));
        // X36 and X4 are only parts of model names, so they give no match.
        Assert.Null(Match(dir, "X36 X4"));
        // A model label that holds only sound.db, or only foxdata.csv, is passed over as a legacy
        // unit, while sound.db together with Sounds/a.wav is still accepted as X360.
        Assert.Null(Match(dir, "OLD X360", "sound.db"));
        Assert.Null(Match(dir, "OLD X48", "foxdata.csv"));
        Assert.Same(DeviceProfileCatalog.X360, Match(dir, "NEW X360", "sound.db", "Sounds/a.wav"));
    }
}
