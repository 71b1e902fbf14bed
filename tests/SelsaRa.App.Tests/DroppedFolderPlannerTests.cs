/*
 * Tests DroppedFolderPlanner.TryResolveOrCreateDeviceFolder. A valid name of up to 32 characters
 * yields a folder that is created the first time and reused after that. Names with underscores or
 * dots, names over 32 characters, and names already taken by a file are refused with an error
 * message and a null path.
 */
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class DroppedFolderPlannerTests
{
    [Fact]
    public void TryResolveOrCreateDeviceFolder_ChecksTheName_ReusesAFolder_AndRefusesAFile()
    {
        using var dir = new TempDir();
        // Thirty-two characters is the longest name accepted, and the same name with one more
        // character is refused below.
        var name32 = new string('a', 32);

        Assert.True(DroppedFolderPlanner.TryResolveOrCreateDeviceFolder(dir.Root, name32, out var path, out _));
        Assert.True(Directory.Exists(path));
        // A second call with the same name still succeeds and returns the same path, so an
        // existing folder is reused rather than refused.
        Assert.True(DroppedFolderPlanner.TryResolveOrCreateDeviceFolder(dir.Root, name32, out var again, out _) && again == path);

        // A plain file named Taken blocks a folder of that name.
        dir.Write("Taken", "");
        foreach (var (name, start) in new[] { ("Fox_Calls", "\"Fox_Calls\" contains characters"), ("Fox.Calls", "\"Fox.Calls\" contains characters"),
                     (name32 + "b", $"\"{name32}b\" is longer than 32"), ("Taken", "A file named \"Taken\"") })
        {
            Assert.False(DroppedFolderPlanner.TryResolveOrCreateDeviceFolder(dir.Root, name, out var none, out var error));
            Assert.StartsWith(start, error);
            Assert.Null(none);
        }
        // Only the created folder and the Taken file remain, so no refused name left anything
        // behind.
        Assert.Equal(2, Directory.GetFileSystemEntries(dir.Root).Length);
    }
}
