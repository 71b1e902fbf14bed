/*
 * Checks RadioChannelFile. It reads and sets the ADDR line holding the radio channel in a card's
 * settings/settings.dat. It refuses bad channels and models without a radio, and leaves every
 * other byte of the file as it was.
 */
using System.Text;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class RadioChannelFileTests
{
    [Fact]
    public void ParseChannel_TakesTheFirstValidAddrLine()
    {
        // A non-number and a number too large to read are skipped, and case and spaces around
        // "addr" don't matter. A later ADDR line is not read once one is valid.
        Assert.Equal(12, RadioChannelFile.ParseChannel("CONTRST 5\r\nADDR x\r\nADDR 99999999999\r\n  addr 12 \r\nADDR 3\r\n"));
        // ADDRESS does not count as an ADDR line.
        Assert.Null(RadioChannelFile.ParseChannel("CONTRST 5\nADDRESS 4\n"));
    }

    [Fact]
    public void WithChannel_ChangesOnlyTheFirstAddrLine_OrAddsOneOnTop()
    {
        // Only the number is replaced, so the leading spaces, the tab and the later ADDR line
        // survive.
        Assert.Equal("LANG 0\r\n  ADDR\t7\r\nADDR 2\r\n", RadioChannelFile.WithChannel("LANG 0\r\n  ADDR\t5\r\nADDR 2\r\n", 7));
        // With no ADDR line holding a number, a new one goes on top and the bad one is left.
        Assert.Equal("ADDR 7\r\nADDR x\r\n", RadioChannelFile.WithChannel("ADDR x\r\n", 7));
    }

    [Fact]
    public void Write_CreatesTheDefaultSettings_ThenKeepsOtherBytesOnRewrite()
    {
        using var dir = new TempDir();
        // With no settings file the reading says the file is missing and has no channel.
        Assert.Equal(new RadioChannelReading(false, null), RadioChannelFile.Read(dir.Root));

        // Write returns null on success and an error message otherwise. A missing file is created
        // with defaults beginning "ADDR 3" then "CONTRST 5".
        Assert.Null(RadioChannelFile.Write(DeviceProfileCatalog.X360, dir.Root, 3));
        var path = RadioChannelFile.FilePath(dir.Root);
        Assert.StartsWith("ADDR 3\r\nCONTRST 5\r\n", File.ReadAllText(path, Encoding.Latin1));
        Assert.Equal(new RadioChannelReading(true, 3), RadioChannelFile.Read(dir.Root));

        // The file is handled as Latin-1 bytes, so é (0xE9) and 0xFF come back byte for byte.
        dir.Write("settings/settings.dat", "NAME Caf\u00e9\xff\r\nADDR 3\r\n");
        Assert.Null(RadioChannelFile.Write(DeviceProfileCatalog.X360, dir.Root, 7));
        byte[] expected = [.. "NAME Caf"u8, 0xE9, 0xFF, .. "\r\nADDR 7\r\n"u8];
        Assert.Equal(expected, File.ReadAllBytes(path));
    }

    [Fact]
    public void Write_RefusesAChannelOutOfRange_OrAModelWithoutRadio_WithoutTouchingTheCard()
    {
        using var dir = new TempDir();
        var noRadio = new DeviceProfile
        {
            Model = DeviceModel.X48, DisplayName = "No radio", VolumeLabelHints = [],
            CapacityLimits = DeviceProfileCatalog.X48.CapacityLimits, Features = DeviceProfileCatalog.X48.Features,
        };

        // The X48's allowed channels run from 0 to 7.
        Assert.Equal("The channel must be between 0 and 7.", RadioChannelFile.Write(DeviceProfileCatalog.X48, dir.Root, 8));
        Assert.Equal("No radio doesn't have a radio channel to set.", RadioChannelFile.Write(noRadio, dir.Root, 1));
        // A refused write leaves the card untouched, not even creating the settings folder.
        Assert.False(Directory.Exists(dir.PathOf("settings")));
    }
}
