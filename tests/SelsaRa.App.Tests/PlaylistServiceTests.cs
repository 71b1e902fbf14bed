using SelsaRa.App.Models;
using SelsaRa.App.Services;

namespace SelsaRa.App.Tests;

public class PlaylistServiceTests
{
    [Fact]
    public void LoadThenSave_KeepsALatin1PlayListByteForByte()
    {
        using var dir = new TempDir();
        var device = new ConnectedDevice(new DriveInfo(dir.Root), DeviceProfileCatalog.X360);
        var path = dir.Write("Sounds/PlayList.txt", "Coyote\r\n\tCaf\u00e9 Howl.wav\r\n");
        var bytes = File.ReadAllBytes(path);
        var service = new PlaylistService();

        var loaded = service.Load(device);
        Assert.Equal("Caf\u00e9 Howl.wav", loaded.RootNodes[0].Children[0].Name);
        service.Save(device, loaded.RootNodes);

        Assert.Equal(bytes, File.ReadAllBytes(path));
    }
}
