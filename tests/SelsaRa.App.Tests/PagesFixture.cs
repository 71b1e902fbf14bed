using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using SelsaRa.App.Models;
using SelsaRa.App.Services;

namespace SelsaRa.App.Tests;

/// <summary>
/// A unit's card for the Library, Categories and Settings tests: stubs/make_card.py's sample card (the same sounds the
/// stand-in server's checksum lists are computed from) in a temporary folder, seen by a detection service of its own.
/// </summary>
internal sealed class SampleCard : IDisposable
{
    private readonly TempDir _dir = new();

    public SampleCard()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "make_card.py")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        }

        using (var make = Process.Start("python3", [Path.Combine(root, "stubs", "make_card.py"), _dir.Root])!)
        {
            make.WaitForExit();
        }

        Device = new ConnectedDevice(new DriveInfo(_dir.Root), DeviceProfileCatalog.X360);
        Detection = new DeviceDetectionService(App.Services!.GetRequiredService<IPlaylistService>());
        // What the polling loop does when it finds a card (the tests' card is a folder, not a mounted drive).
        typeof(DeviceDetectionService).GetProperty(nameof(DeviceDetectionService.CurrentDevice))!.SetValue(Detection, Device);
    }

    public ConnectedDevice Device { get; }

    public DeviceDetectionService Detection { get; }

    /// <summary>A sound's full path, e.g. Sound("Coyote/Howls/Lone Howl.wav").</summary>
    public string Sound(string relative) => Path.Combine(Device.SoundsPath, relative);

    public void Dispose() => _dir.Dispose();
}
