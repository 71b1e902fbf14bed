using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class OrderedListRepairTests
{
    [Fact]
    public void RepairIfIncomplete_RemovesTheSameIncompleteStateOnce_AndAListWhoseLastLineIsCutOff()
    {
        using var dir = new TempDir();
        var device = new ConnectedDevice(new DriveInfo(dir.Root), DeviceProfileCatalog.X360);
        dir.Write("Sounds/PlayList.txt", "Cat\r\n\tA.wav\r\n\tB.wav\r\n");

        // The same short list of the same card is removed once; written again, it is left alone.
        var ordered = dir.Write("Sounds/OrderedList.txt", "Cat\r\n\tA.wav,1\r\n");
        Assert.True(OrderedListRepair.RepairIfIncomplete(device));
        Assert.False(File.Exists(ordered));

        dir.Write("Sounds/OrderedList.txt", "Cat\r\n\tA.wav,1\r\n");
        Assert.False(OrderedListRepair.RepairIfIncomplete(device));
        Assert.True(File.Exists(ordered));

        // A list as long as the playlist whose last line is cut off goes too.
        dir.Write("Sounds/OrderedList.txt", "Cat\r\n\tA.wav,1\r\n\tB.wav,\r\n");
        Assert.True(OrderedListRepair.RepairIfIncomplete(device));
        Assert.False(File.Exists(ordered));
    }
}
