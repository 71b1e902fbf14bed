using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class DroppedFolderPlannerTests
{
    [Fact]
    public void TryValidateDepth_AllowsOneLevelOfSubfolders_WhereTheTargetLeavesRoom()
    {
        using var dir = new TempDir();
        var flat = Directory.CreateDirectory(dir.PathOf("Flat")).FullName;
        var nested = Directory.CreateDirectory(dir.PathOf("Nested/Sub")).Parent!.FullName;
        var deep = Directory.CreateDirectory(dir.PathOf("Deep/Sub/Subsub")).Parent!.Parent!.FullName;

        Assert.True(DroppedFolderPlanner.TryValidateDepth(flat, 1, out var depth, out _) && depth == 1);
        Assert.True(DroppedFolderPlanner.TryValidateDepth(nested, 0, out depth, out _) && depth == 2);
        Assert.False(DroppedFolderPlanner.TryValidateDepth(nested, 1, out _, out var error));
        Assert.StartsWith("Can't drop \"Nested\" there", error);
        Assert.False(DroppedFolderPlanner.TryValidateDepth(deep, 0, out _, out error));
        Assert.StartsWith("\"Deep\" has folders more than one level deep", error);
    }

    [Fact]
    public void TryResolveOrCreateDeviceFolder_ChecksTheName_ReusesAFolder_AndRefusesAFile()
    {
        using var dir = new TempDir();
        var name32 = new string('a', 32);

        Assert.True(DroppedFolderPlanner.TryResolveOrCreateDeviceFolder(dir.Root, name32, out var path, out _));
        Assert.True(Directory.Exists(path));
        Assert.True(DroppedFolderPlanner.TryResolveOrCreateDeviceFolder(dir.Root, name32, out var again, out _) && again == path);

        dir.Write("Taken", "");
        foreach (var (name, start) in new[] { ("Fox_Calls", "\"Fox_Calls\" contains characters"), ("Fox.Calls", "\"Fox.Calls\" contains characters"),
                     (name32 + "b", $"\"{name32}b\" is longer than 32"), ("Taken", "A file named \"Taken\"") })
        {
            Assert.False(DroppedFolderPlanner.TryResolveOrCreateDeviceFolder(dir.Root, name, out var none, out var error));
            Assert.StartsWith(start, error);
            Assert.Null(none);
        }
        Assert.Equal(2, Directory.GetFileSystemEntries(dir.Root).Length);
    }
}
