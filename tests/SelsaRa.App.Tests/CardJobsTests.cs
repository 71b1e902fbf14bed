/*
 * Runs the card jobs against the real App services, with a TestCard bind-mounted at its Root.
 * CardUi.Connect and Disconnect wait on IDeviceDetectionService.CurrentDevice, so each test's plug
 * and unplug settles before its asserts. Jobs that open dialogs are started without awaiting, the
 * dialog is answered through its controls, and only then is the job awaited. Holding
 * IDeviceWorkGate stands for other work on the card and makes Set Channel and Eject back off.
 */
using Avalonia.Headless.XUnit;
using SelsaRa.App.Models;
using SelsaRa.App.Services;

namespace SelsaRa.App.Tests;

/// <summary>The unit's card: plug in and out with the heal pass, Set Channel, Eject.</summary>
public class CardJobsTests
{
    [AvaloniaFact]
    public async Task PluggingTheCard_ShowsIt_RemovesAShortOrderedList_AndUnpluggingClearsTheStatus()
    {
        var vm = CardUi.MainWindow();
        using var card = new TestCard().WithSounds();
        // One entry against the playlist's two makes this list shorter than PlayList.txt, so the
        // heal pass on connecting deletes it.
        var ordered = card.Write("Sounds/OrderedList.txt", "Coyote\n\tHowls\n\t\tLone Howl.wav,1\n");

        await CardUi.Connect(card);
        // The subtitle can lag behind detection's CurrentDevice, so the test waits for it instead
        // of asserting it at once.
        await TestApp.Until(() => vm.DeviceStatusSubtitle == $"Drive {card.Root} · connected", "the status");
        Assert.Equal("BELTELIX X360", vm.DeviceStatusTitle);
        Assert.Equal(DeviceModel.X360, vm.CurrentDeviceModel);
        // The heal pass reports the removed list through an alert owned by the main window, which
        // must be answered before the job can go on.
        Assert.StartsWith("Your unit's list was incomplete: ", await TestApp.Alert(CardUi.Window));
        Assert.False(File.Exists(ordered));

        // Another card this machine has mounted (the stand-in at /media/X360) shows once this one is gone.
        await CardUi.Disconnect(card);
        // After unplugging, detection may hold another matching card mounted on this machine; the
        // expected status follows that device, or the no-device texts if there is none.
        var expected = TestApp.Get<IDeviceDetectionService>().CurrentDevice is { } other
            ? (other.Profile.DisplayName, $"Drive {other.DriveLetter} · connected")
            : ("No device connected", "Plug in your BELTELIX X360 or X48");
        await TestApp.Until(() => (vm.DeviceStatusTitle, vm.DeviceStatusSubtitle) == expected, "the status to change");
    }

    [AvaloniaFact]
    public async Task HealPass_LeavesAHealthyCard_ElseRestoresThePlaylist_DropsWhatTheUnitCantPlayOrFind()
    {
        var detection = TestApp.Get<IDeviceDetectionService>();
        using (var healthy = new TestCard().WithSounds())
        {
            var device = await CardUi.Connect(healthy);
            // A healthy card sets only the first of the summary's six flags.
            Assert.Equal(new DeviceHealSummary(true, false, false, false, false, false), detection.LastHealSummary);
            // Connecting copies the card's playlist, text for text, to the backup under Documents.
            Assert.Equal(File.ReadAllText(healthy.PathOf("Sounds/PlayList.txt")), File.ReadAllText(Stash(device)));
            await CardUi.Disconnect(healthy);
        }

        // No playlist on the card: the copy on the computer comes back, less a sound the unit can't play (32-bit
        // stereo) and one it hasn't got; the unit's OrderedList.txt, shorter than that list, is removed.
        using var broken = new TestCard();
        broken.Write("Sounds/Coyote/Howls/Lone Howl.wav", TestSound.Wav(44100, 1, 16, 0.05));
        broken.Write("Sounds/Coyote/Howls/Wide.wav", TestSound.Wav(44100, 2, 32, 0.05));
        var ordered = broken.Write("Sounds/OrderedList.txt", "Coyote\n");
        // The backup path depends only on the profile's playlist file name, so a device over the
        // unmounted Folder is enough to find it before connecting.
        var stash = Stash(new ConnectedDevice(new DriveInfo(broken.Folder), DeviceProfileCatalog.X360));
        // The seeded backup also names Wide.wav (32-bit stereo, which the unit can't play) and
        // Gone.wav (not on the card); both are dropped when the playlist is restored.
        File.WriteAllText(stash, "Coyote\r\n\tHowls\r\n\t\tLone Howl.wav\r\n\t\tWide.wav\r\n\t\tGone.wav\r\n");

        await CardUi.Connect(broken);
        // This time five of the six flags are set.
        Assert.Equal(new DeviceHealSummary(true, true, false, true, true, true), detection.LastHealSummary);
        Assert.Equal("Coyote\r\n\tHowls\r\n\t\tLone Howl.wav\r\n", File.ReadAllText(broken.PathOf("Sounds/PlayList.txt")));
        Assert.False(File.Exists(ordered));
        await CardUi.Disconnect(broken);

        // Documents/BELTELIX/PlayList Backup/X360/ followed by the profile's playlist file name.
        static string Stash(ConnectedDevice device) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "BELTELIX", "PlayList Backup", "X360", device.Profile.PlaylistFileName);
    }

    [AvaloniaFact]
    public async Task SetChannel_ShowsTheChannel_WritesAddr_CreatingTheSettings_AndRefusesWhenBusyOrGone()
    {
        var vm = CardUi.MainWindow();
        using var card = new TestCard().WithSounds();
        var settings = card.PathOf("settings/settings.dat");
        await CardUi.Connect(card);
        await TestApp.Until(() => vm.DeviceStatusSubtitle == $"Drive {card.Root} · connected", "the status");

        // The command waits on the picker, so it is started here and awaited only after Pick and
        // the alert have been answered.
        var run = vm.SetChannelCommand.ExecuteAsync(null);
        var (intro, options) = await CardUi.Pick("3");
        Assert.StartsWith("Your unit doesn't have a channel set yet.", intro);
        // The picker offers the channels 0 to 7.
        Assert.Equal(["0", "1", "2", "3", "4", "5", "6", "7"], options);
        Assert.StartsWith("Radio Channel Set: Your unit is now on Channel 3.", await TestApp.Alert(CardUi.Window));
        await run;
        // The card had no settings/settings.dat, so the job created it with a CRLF-ended ADDR
        // line.
        Assert.Contains("ADDR 3\r\n", File.ReadAllText(settings));
        Assert.Equal(3, vm.RadioChannel);

        // While "a test" holds the gate, the job still asks for a channel, then refuses and puts
        // the holder's name into the message.
        using (TestApp.Get<IDeviceWorkGate>().TryAcquire("a test"))
        {
            run = vm.SetChannelCommand.ExecuteAsync(null);
            // The description now reports channel 3, the one set above.
            Assert.StartsWith("Your BELTELIX X360 is currently on Channel 3.", (await CardUi.Pick("6")).Description);
            Assert.Equal("Please wait: Please wait for a test to finish, then set the channel again.", await TestApp.Alert(CardUi.Window));
            await run;
        }

        run = vm.SetChannelCommand.ExecuteAsync(null);
        // The picker opens while the card is still plugged in; it is answered only after
        // Disconnect, so the write finds the device gone.
        await CardUi.Dialog<Views.ListPickerDialog>();
        await CardUi.Disconnect(card);
        await CardUi.Pick("6");
        Assert.Equal("Couldn't Set the Channel: The device was disconnected.", await TestApp.Alert(CardUi.Window));
        await run;
        // The card's own files keep ADDR 3, and after umount nothing is written into the bare
        // mount folder.
        Assert.Contains("ADDR 3\r\n", File.ReadAllText(settings));
        Assert.False(Directory.Exists(Path.Combine(card.Root, "settings")));
    }

    [AvaloniaFact]
    public async Task Eject_WaitsForWorkOnTheCard_ThenShowsThePlatformsAnswer_AndKeepsWatching()
    {
        var vm = CardUi.MainWindow();
        using var card = new TestCard().WithSounds();
        var device = await CardUi.Connect(card);

        using (TestApp.Get<IDeviceWorkGate>().TryAcquire("a test"))
        {
            // While the gate is held, Eject only alerts and does not try the platform.
            var waiting = vm.EjectCommand.ExecuteAsync(null);
            Assert.Equal("Please wait: Please wait for a test to finish before ejecting your unit.", await TestApp.Alert(CardUi.Window));
            await waiting;
        }

        var run = vm.EjectCommand.ExecuteAsync(null);
        // The test calls the eject service itself for the same device to get the platform's
        // message, and expects the command's alert to show it as a failure.
        var answer = await TestApp.Get<IDeviceEjectService>().EjectAsync(device);
        Assert.Equal("Eject Failed: " + answer.ErrorMessage, await TestApp.Alert(CardUi.Window));
        await run;
        Assert.False(vm.IsEjecting);
        // The failed eject leaves the card connected and watched, so Disconnect still has a device
        // to let go.
        await CardUi.Disconnect(card);
    }

    /// <summary>
    /// A plain Fact: ConnectedDevice is built over a temporary folder without mounting anything.
    /// </summary>
    [Fact]
    public void ConnectedDevice_RefusesScriptPathsOutsideSounds_AndListsOnlySoundFiles()
    {
        using var dir = new TempDir();
        var device = new ConnectedDevice(new DriveInfo(dir.Root), DeviceProfileCatalog.X360);
        var howl = dir.Write("Sounds/Coyote/Howls/Lone Howl.wav", TestSound.Wav(44100, 1, 16, 0.01));
        dir.Write("Sounds/Coyote/Howls/readme.txt", "x");

        // A ".." that climbs out of Sounds into settings gives null rather than a path.
        Assert.Null(device.ResolveScriptPath(@"Sounds\..\settings\settings.dat"));
        // A file under SOLRANEX is outside Sounds, so it has no script path.
        Assert.Null(device.ToScriptPath(Path.Combine(dir.Root, "SOLRANEX", "a.ph")));
        // readme.txt is left out; only the WAV counts as a sound file.
        Assert.Equal([howl], device.EnumerateSoundFiles());
    }
}
