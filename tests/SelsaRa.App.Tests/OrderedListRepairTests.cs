using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class OrderedListRepairTests
{
    [Fact]
    public void RepairIfIncomplete_RemovesAShortOrBrokenOrderedList_OncePerState()
    {
        using var dir = new TempDir();
        var device = new ConnectedDevice(new DriveInfo(dir.Root), DeviceProfileCatalog.X360);
        dir.Write("Sounds/PlayList.txt", "Cat\r\n\tA.wav\r\n\tB.wav\r\n");
        var ordered = dir.Write("Sounds/OrderedList.txt", "Cat\r\n\tA.wav,1\r\n\tB.wav,2\r\n");

        Assert.False(OrderedListRepair.RepairIfIncomplete(device));
        Assert.True(File.Exists(ordered));

        // slips.md H1: the incomplete file itself is removed, so the unit builds a fresh one.
        dir.Write("Sounds/OrderedList.txt", "Cat\r\n\tA.wav,1\r\n");
        Assert.True(OrderedListRepair.RepairIfIncomplete(device));
        Assert.False(File.Exists(ordered));

        dir.Write("Sounds/OrderedList.txt", "Cat\r\n\tA.wav,1\r\n");
        Assert.False(OrderedListRepair.RepairIfIncomplete(device));
        Assert.True(File.Exists(ordered));

        dir.Write("Sounds/OrderedList.txt", "Cat\r\n\tA.wav,1\r\n\tB.wav,\r\n");
        Assert.True(OrderedListRepair.RepairIfIncomplete(device));
        Assert.False(File.Exists(ordered));
    }
}
