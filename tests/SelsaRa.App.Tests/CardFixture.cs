using System.Buffers.Binary;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.ViewModels;
using SelsaRa.App.Views;
using Xunit.v3;
using static SelsaRa.App.Tests.TestApp;

[assembly: SelsaRa.App.Tests.StopsCardDetection]

namespace SelsaRa.App.Tests;

/// <summary>
/// Every [AvaloniaFact] gets its own App and App.Services; card detection a test started (resolving MainWindowViewModel
/// starts it) stops when the test ends, so no earlier test's detection connects, and heals, a later test's card.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class StopsCardDetectionAttribute : BeforeAfterTestAttribute
{
    public override void After(MethodInfo methodUnderTest, IXunitTest test) =>
        App.Services?.GetService<IDeviceDetectionService>()?.Stop();
}

/// <summary>
/// A card as the program sees one on Linux: a folder of files, plugged in by mounting it (as root) at a unique path
/// ending in the model, e.g. /tmp/selsara-card-1a2b/X360, whose path is the volume label. Dispose unplugs it.
/// </summary>
internal sealed class TestCard : IDisposable
{
    private readonly string _parent = Directory.CreateTempSubdirectory("selsara-card-").FullName;
    private bool _plugged;

    public TestCard(string model = "X360")
    {
        Folder = Directory.CreateDirectory(Path.Combine(_parent, "card")).FullName;
        Root = Directory.CreateDirectory(Path.Combine(_parent, model)).FullName;
    }

    /// <summary>The card's files (the same files as under <see cref="Root"/> while plugged in).</summary>
    public string Folder { get; }

    /// <summary>The mount path, the card's drive while plugged in.</summary>
    public string Root { get; }

    public string PathOf(string relative) => Path.Combine(Folder, relative);

    /// <summary>Writes the text as Latin-1 with CRLF line ends, creating folders on the way.</summary>
    public string Write(string relative, string text) => Write(relative, Encoding.Latin1.GetBytes(text.Replace("\n", "\r\n")));

    public string Write(string relative, byte[] bytes)
    {
        var path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Two sounds in Coyote/Howls, both listed in PlayList.txt.</summary>
    public TestCard WithSounds()
    {
        Write("Sounds/Coyote/Howls/Lone Howl.wav", TestSound.Wav(44100, 1, 16, 0.05));
        Write("Sounds/Coyote/Howls/Pup.xfp", TestSound.Xfp(TestSound.Wav(44100, 1, 16, 0.05)));
        Write("Sounds/PlayList.txt", "Coyote\n\tHowls\n\t\tLone Howl.wav\n\t\tPup.xfp\n");
        return this;
    }

    /// <summary>Mounts the files at <see cref="Root"/> in one step, so the program never sees a half-written card.</summary>
    public TestCard Plug()
    {
        Run("mount", "--bind", Folder, Root);
        _plugged = true;
        return this;
    }

    public void Unplug()
    {
        if (!_plugged) return;
        Run("umount", Root);
        _plugged = false;
    }

    public void Dispose()
    {
        Unplug();
        Directory.Delete(_parent, recursive: true);
    }

    internal static void Run(string file, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{file} {string.Join(' ', args)}: {error}");
    }
}

/// <summary>Sound files made at run time.</summary>
internal static class TestSound
{
    /// <summary>A sine WAV: PCM of the given bits (tag 1), or 32-bit float with <paramref name="tag"/> 3.</summary>
    public static byte[] Wav(int rate, int channels, int bits, double seconds, ushort tag = 1)
    {
        var frames = (int)(rate * seconds);
        var bytesPerSample = bits / 8;
        var data = new byte[frames * channels * bytesPerSample];
        for (var i = 0; i < frames * channels; i++)
        {
            var value = 0.5 * Math.Sin(2 * Math.PI * 440 * (i / channels) / rate);
            var at = data.AsSpan(i * bytesPerSample);
            if (tag == 3) BinaryPrimitives.WriteSingleLittleEndian(at, (float)value);
            else if (bits == 16) BinaryPrimitives.WriteInt16LittleEndian(at, (short)(value * short.MaxValue));
            else if (bits == 32) BinaryPrimitives.WriteInt32LittleEndian(at, (int)(value * int.MaxValue));
            else { var v = (int)(value * 8388607); at[0] = (byte)v; at[1] = (byte)(v >> 8); at[2] = (byte)(v >> 16); }
        }

        var header = new byte[44];
        "RIFF"u8.CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 36 + data.Length);
        "WAVEfmt "u8.CopyTo(header.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(20), tag);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(22), (short)channels);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24), rate);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), rate * channels * bytesPerSample);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(32), (short)(channels * bytesPerSample));
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(34), (short)bits);
        "data"u8.CopyTo(header.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(40), data.Length);
        return [.. header, .. data];
    }

    /// <summary>The .xfp form: every byte's nibbles swapped.</summary>
    public static byte[] Xfp(byte[] wav) => wav.Select(b => (byte)(b << 4 | b >> 4)).ToArray();

    /// <summary>(format tag, channels, rate, bits) from a plain 44-byte header.</summary>
    public static (int Tag, int Channels, int Rate, int Bits) Format(string path)
    {
        var header = File.ReadAllBytes(path);
        return (BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(20)), BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(22)),
            BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(24)), BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(34)));
    }
}

/// <summary>
/// The program's main window over App.Services (as App does under a desktop lifetime), and its dialogs answered
/// through their own controls.
/// </summary>
internal static class CardUi
{
    public static MainWindow Window =>
        (MainWindow)((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow!;

    /// <summary>The main view model, shown in the real main window (the dialogs' owner).</summary>
    public static MainWindowViewModel MainWindow()
    {
        Assert.NotNull(App.Services);
        var vm = Get<MainWindowViewModel>();
        if (Application.Current!.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: not null })
        {
            var window = new MainWindow { DataContext = vm };
            TestApp.UseMainWindow(window);
            window.Show();
        }
        return vm;
    }

    /// <summary>Plugs the card in and waits until detection has connected it (the heal pass has run by then).</summary>
    public static async Task<ConnectedDevice> Connect(TestCard card)
    {
        var detection = Get<IDeviceDetectionService>();
        detection.Start();
        card.Plug();
        await Until(() => detection.CurrentDevice?.DriveLetter == card.Root, "the card to connect");
        return detection.CurrentDevice!;
    }

    /// <summary>
    /// Unplugs the card and waits until detection has let it go (and connected any other card this machine has
    /// mounted, such as the stand-in at /media/X360).
    /// </summary>
    public static async Task Disconnect(TestCard card)
    {
        var detection = Get<IDeviceDetectionService>();
        card.Unplug();
        var other = DriveInfo.GetDrives().Reverse().FirstOrDefault(d => DeviceProfileCatalog.TryMatch(d, out _))?.Name;
        await Until(() => detection.CurrentDevice?.DriveLetter == other, "the card to disconnect");
    }

    public static Task<T> Dialog<T>() where T : Window => Until(() => Window.OwnedWindows.OfType<T>().FirstOrDefault(), typeof(T).Name);

    /// <summary>Waits for the list picker, picks the option and returns (description, options).</summary>
    public static async Task<(string Description, IReadOnlyList<string> Options)> Pick(string option)
    {
        var picker = await Dialog<ListPickerDialog>();
        var list = picker.FindControl<ListBox>("OptionsList")!;
        var shown = (picker.FindControl<TextBlock>("DescriptionText")!.Text!, ((IEnumerable<string>)list.ItemsSource!).ToList());
        list.SelectedItem = option;
        Click(picker, "ConfirmButton");
        await Until(() => !picker.IsVisible, "the picker to close");
        return shown;
    }
}
