using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using SelsaRa.App.Models;
using SelsaRa.App.ViewModels;
using static SelsaRa.App.Tests.TestApp;

namespace SelsaRa.App.Tests;

/// <summary>
/// A temporary card (generated WAVs, a Latin-1 PlayList.txt) handed to a MenuBuilderViewModel built with the
/// program's own services, through the view model's own device-connected handler.
/// </summary>
internal sealed class PlaylistCard : IDisposable
{
    public const string DefaultPlaylist =
        "Coyote\r\n\tHowls\r\n\t\tLone Howl.wav\r\n\t\tPup Distress.wav\r\n\tBarks\r\n\t\tChallenge Bark.wav\r\nPrey\r\n\tCottontail.wav\r\n";

    public TempDir Dir { get; } = new();
    public ConnectedDevice Device { get; }
    public MenuBuilderViewModel Vm { get; }

    public PlaylistCard(string? playlist = DefaultPlaylist, params string[] extraSounds)
    {
        foreach (var sound in new[] { "Coyote/Howls/Lone Howl.wav", "Coyote/Howls/Pup Distress.wav", "Coyote/Barks/Challenge Bark.wav", "Prey/Cottontail.wav" }.Concat(extraSounds))
            Dir.Write("Sounds/" + sound, Wav());
        Directory.CreateDirectory(Dir.PathOf("SOLRANEX"));
        if (playlist is not null)
            Dir.Write("Sounds/PlayList.txt", playlist);
        Device = new ConnectedDevice(new DriveInfo(Dir.Root), DeviceProfileCatalog.X360);
        Vm = ActivatorUtilities.CreateInstance<MenuBuilderViewModel>(App.Services!);
        typeof(MenuBuilderViewModel).GetMethod("OnDeviceConnected", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Vm, [null, new DeviceConnectedEventArgs(Device)]);
        Dispatcher.UIThread.RunJobs();
    }

    public string Sounds(string relative = "") => Path.Combine(Dir.PathOf("Sounds"), relative);

    public string PlaylistText => File.ReadAllText(Sounds("PlayList.txt"), Encoding.Latin1);

    /// <summary>The playlist row at a path like "Coyote/Howls/Lone Howl.wav".</summary>
    public PlaylistNodeViewModel Node(string path)
    {
        IEnumerable<PlaylistNodeViewModel> level = Vm.PlaylistTree;
        PlaylistNodeViewModel? node = null;
        foreach (var name in path.Split('/'))
            level = (node = level.Single(n => n.Name == name)).Children;
        return node!;
    }

    public void Dispose()
    {
        Vm.Dispose();
        Dir.Dispose();
    }

    /// <summary>A short WAV: 16-bit mono 22.05 kHz by default; 32-bit stereo is what the unit can't play.</summary>
    public static byte[] Wav(int channels = 1, int bits = 16, int rate = 22050, double seconds = 0.2)
    {
        var blockAlign = channels * bits / 8;
        var data = new byte[(int)(rate * seconds) * blockAlign];
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * blockAlign); w.Write((short)blockAlign); w.Write((short)bits);
        w.Write("data"u8); w.Write(data.Length); w.Write(data);
        return stream.ToArray();
    }
}

/// <summary>Answers the program's own dialogs (opened over the main window) by using their controls.</summary>
internal static class PlaylistDialogs
{
    /// <summary>
    /// Starts the job over a shown main window, waits until it opens a dialog, answers it, then waits for the job to end.
    /// </summary>
    public static async Task Answer(Func<Task> start, Action<Window> answer)
    {
        var owner = new Window();
        using var mainWindow = TestApp.UseMainWindow(owner);
        owner.Show();
        try
        {
            var job = start();
            await Until(() => owner.OwnedWindows.Count > 0 || job.IsCompleted, "a dialog");
            answer(Assert.Single(owner.OwnedWindows));
            await job.WaitAsync(TimeSpan.FromSeconds(30));
            Dispatcher.UIThread.RunJobs();
        }
        finally
        {
            owner.Close();
        }
    }

    public static Action<Window> Confirm => d => Click(d, "ConfirmButton");

    public static Action<Window> Type(string text) => d =>
    {
        d.FindControl<TextBox>("NameTextBox")!.Text = text;
        Click(d, "ConfirmButton");
    };

    public static Action<Window> Choose(string option) => d =>
    {
        d.FindControl<ListBox>("OptionsList")!.SelectedItem = option;
        Click(d, "ConfirmButton");
    };
}
