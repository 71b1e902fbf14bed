/*
 * Builds a small card index in a temporary folder and checks what the inspector reports about it:
 * the counts in each index file, the comparison with the predicted list, and the CRC state as the
 * CRC file matches, differs or is missing.
 */
using System.Text;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class UnitIndexInspectorTests
{
    [Fact]
    public void Inspect_CountsTheIndexFiles_ComparesThePrediction_AndChecksTheCrc()
    {
        using var dir = new TempDir();
        var device = new ConnectedDevice(new DriveInfo(dir.Root), DeviceProfileCatalog.X48);
        const string soundsList = "Cat\r\n\tA.wav,1\r\n\tB.wav,2\r\n";
        dir.Write("Sounds/SoundsList.txt", soundsList);
        // The CRC is stored lowercase with a trailing CRLF and still reads as Matches.
        dir.Write("Sounds/SoundsList.crc", SoundsListCrc.Compute(Encoding.Latin1.GetBytes(soundsList)).ToLowerInvariant() + "\r\n");
        dir.Write("Sounds/PlayList.txt", "Cat\r\n\tA.wav\r\n\tB.wav\r\n");
        dir.Write("Sounds/OrderedList.txt", "Cat\r\n\tA.wav,1\r\n\tB.wav,\r\n");

        var status = UnitIndexInspector.Inspect(device)!;
        Assert.Equal((true, 2, true, 1, 1, false, true, 1),
            (status.SoundsListPresent, status.SoundsListSounds, status.OrderedListPresent, status.OrderedListSounds,
             status.OrderedListCategories, status.OrderedListEndsCleanly, status.PlaylistPresent, status.PlaylistCategories));
        Assert.Equal(new OrderedListCheck(3, 3, null, 3, 3), status.Check);
        Assert.Equal(SoundsListCrcState.Matches, status.Crc);
        Assert.Equal(new SoundsListBinStatus(false, 0), status.Bin);

        dir.Write("Sounds/SoundsList.crc", "00000000");
        Assert.Equal(SoundsListCrcState.Differs, UnitIndexInspector.Inspect(device)!.Crc);

        File.Delete(dir.PathOf("Sounds/SoundsList.crc"));
        status = UnitIndexInspector.Inspect(device)!;
        // Without a CRC file, the list check and the BIN status come back null as well, not only
        // the CRC state.
        Assert.Equal((SoundsListCrcState.NotChecked, null, null), (status.Crc, status.Check, status.Bin));
    }
}
