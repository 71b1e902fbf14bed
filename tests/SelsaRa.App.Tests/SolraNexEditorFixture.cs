using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using SelsaRa.App.Controls;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.ViewModels;

namespace SelsaRa.App.Tests;

/// <summary>
/// A temporary X360 card (two scripts, three sounds, a playlist) opened in a SolraNexEditorViewModel built with the
/// program's registered services (the card detection its own, never started, so no event reaches a finished test's editor). Dialogs open over a main window of this fixture and are answered through their
/// controls; the OS file chooser is the one stand-in (<see cref="Picks"/>: the paths it "chooses", in order).
/// </summary>
internal sealed class EditorCard : IDisposable, IFolderPickerService
{
    public const string Howl = @"Sounds\Coyote\Howls\Lone Howl.wav";
    public const string Rabbit = @"Sounds\Prey\Rabbit\Cottontail Distress.wav";

    private readonly Window _owner = new();
    private readonly IDisposable _mainWindow;
    private readonly HashSet<Window> _seen = [];

    public TempDir Dir { get; } = new();
    public ConnectedDevice Device { get; }
    public SolraNexEditorViewModel Vm { get; }
    public Queue<string?> Picks { get; } = new();

    public EditorCard()
    {
        Dir.Write("Sounds/Coyote/Howls/Lone Howl.wav", Wav(0.5));
        Dir.Write("Sounds/Prey/Rabbit/Cottontail Distress.wav", Wav(0.25));
        Dir.Write("Sounds/Prey/Birds/Woodpecker.32b", Wav(0.25));
        Dir.Write("Sounds/PlayList.txt", "Coyote\r\n\tHowls\r\n\t\tLone Howl.wav\r\n");
        Dir.Write("SOLRANEX/Howl.ph", $"SELECT_SOUND S1 \"{Howl}\"\r\nPLAY S1\r\nWAIT_SECONDS 1\r\nEND\r\n");
        Dir.Write("SOLRANEX/Quiet.ph", "");
        Device = new ConnectedDevice(new DriveInfo(Dir.Root), DeviceProfileCatalog.X360);
        _mainWindow = TestApp.UseMainWindow(_owner);
        _owner.Show();
        var services = App.Services ?? throw new InvalidOperationException("App.Services wasn't built.");
        Vm = new SolraNexEditorViewModel(services.GetRequiredService<ISolraNexAudioPlayer>(), services.GetRequiredService<IInputDialogService>(), this,
            services.GetRequiredService<IDeviceWorkGate>(), new DeviceDetectionService(services.GetRequiredService<IPlaylistService>()), services.GetRequiredService<ISoundDurationService>(),
            services.GetRequiredService<IPlaylistService>(), services.GetRequiredService<ISettingsService>());
        Vm.SetDevice(Device);
        Dispatcher.UIThread.RunJobs();
    }

    public string Script(string name) => File.ReadAllText(Dir.PathOf("SOLRANEX/" + name));

    public string[] Lines => Vm.Commands.Select(c => c.RawLine).ToArray();

    /// <summary>Opens a script of the card in the editor.</summary>
    public EditorCard Open(string name, params ScriptCommand[] steps)
    {
        Vm.SelectedFileName = name;
        Dispatcher.UIThread.RunJobs();
        foreach (var step in steps) Vm.AddCommand(step);
        return this;
    }

    /// <summary>Runs a job and answers the dialogs it opens, one answer per dialog, in order; returns the dialogs' texts.</summary>
    public async Task<List<string>> Run(Func<Task> job, params Action<Window>[] answers)
    {
        var texts = new List<string>();
        var running = job();
        foreach (var answer in answers)
        {
            var dialog = await NextDialog();
            texts.Add(string.Join("\n", dialog.TitleAndTexts()));
            answer(dialog);
        }
        await running.WaitAsync(TimeSpan.FromSeconds(30));
        Dispatcher.UIThread.RunJobs();
        return texts;
    }

    public Task<List<string>> Run(System.Windows.Input.ICommand command, params Action<Window>[] answers) =>
        Run(() =>
        {
            if (command is CommunityToolkit.Mvvm.Input.IAsyncRelayCommand asyncCommand) return asyncCommand.ExecuteAsync(null);
            command.Execute(null);
            return Task.CompletedTask;
        }, answers);

    private Task<Window> NextDialog() => TestApp.Until(() => _owner.OwnedWindows.FirstOrDefault(w => w.IsVisible && _seen.Add(w)), "a dialog");

    // Answers: type into a text box, pick from a list, click a button.
    public static Action<Window> Type(string text, string box = "NameTextBox", string button = "ConfirmButton") => w =>
    {
        w.FindControl<TextBox>(box)!.Text = text;
        Click(button)(w);
    };

    public static Action<Window> Pick(string option) => w =>
    {
        w.FindControl<ListBox>("OptionsList")!.SelectedItem = option;
        Click("ConfirmButton")(w);
    };

    public static Action<Window> Pitch(int value) => w =>
    {
        w.FindControl<PitchSlider>("PitchPicker")!.Value = value;
        Click("ConfirmButton")(w);
    };

    public static Action<Window> Click(string button) => w => TestApp.Click(w, button);

    public static readonly Action<Window> Confirm = Click("ConfirmButton");
    public static readonly Action<Window> Ok = Click("OkButton");

    public Task<string?> PickFolderAsync(string title, string? startFolderPath = null) => Task.FromResult(Picks.Dequeue());

    public Task<string?> PickFileAsync(string title, string? startFolderPath = null, IReadOnlyList<string>? extensionFilter = null,
        string filterName = "Sound files") => Task.FromResult(Picks.Dequeue());

    public Task<string?> PickSaveFileAsync(string title, string suggestedFileName, string extension, string filterName,
        string? startFolderPath = null) => Task.FromResult(Picks.Dequeue());

    public void Dispose()
    {
        Vm.StopPreviewCommand.Execute(null);
        Vm.Dispose();
        _owner.Close();
        _mainWindow.Dispose();
        Dir.Dispose();
    }

    /// <summary>A 16-bit mono 8 kHz sine WAV of the given length.</summary>
    public static byte[] Wav(double seconds)
    {
        var samples = (int)(8000 * seconds);
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(samples * 2);
        for (var i = 0; i < samples; i++) w.Write((short)(8000 * Math.Sin(i * 0.3)));
        return stream.ToArray();
    }
}

internal static class DialogText
{
    /// <summary>The window's title, then every non-empty TextBlock text in it, top to bottom.</summary>
    public static IEnumerable<string> TitleAndTexts(this Window window) =>
        Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(window).OfType<TextBlock>()
            .Select(t => t.Text).OfType<string>().Where(t => t.Length > 0).Prepend(window.Title ?? "");
}
