using Avalonia.Threading;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.ViewModels;
using static SelsaRa.App.Tests.TestApp;

namespace SelsaRa.App.Tests;

/// <summary>
/// The Loadouts page as the program joins it (App.Services), over a temporary card (made the detection service's
/// current unit, with polling stopped so a mounted stand-in card is never touched) and a temporary loadout folder.
/// Dialogs open over a shown main window and are answered through their own buttons; the file picker's answer is
/// given by a stand-in for the platform's storage provider, so the program's FolderPickerService runs as it is.
/// </summary>
internal sealed class LoadoutsFixture : IDisposable
{
    private readonly TempDir _dir = new();

    public LoadoutsFixture()
    {
        Owner = new Window();
        _mainWindow = TestApp.UseMainWindow(Owner);
        Owner.Show();
        Directory.CreateDirectory(CardRoot);
        Card = new ConnectedDevice(new DriveInfo(CardRoot), DeviceProfileCatalog.X360);
        Put(@"Sounds/Coyote/Howls/Lone Howl.wav", "howl");
        Put(@"Sounds/Prey/Rabbit/Cottontail.wav", "rabbit");
        Put("Sounds/PlayList.txt", "Coyote\r\n\tHowls\r\n\t\tLone Howl.wav\r\nPrey\r\n\tRabbit\r\n\t\tCottontail.wav\r\n");
        Put("Sounds/OrderedList.txt", "Coyote\r\n");
        Put("Sounds/SoundsList.bin", "locked");
        Put("SOLRANEX/Howl.ph", "PLAY S1\r\nEND\r\n");
        Settings.Current.BackupDestinationPath = Destination;
        SetCurrentUnit(Card);
        Vm.IsBusy = false;
    }

    public string CardRoot => _dir.PathOf("card");

    public string Destination => _dir.PathOf("loadouts");

    public ConnectedDevice Card { get; }

    public Window Owner { get; }

    public static ISettingsService Settings => Get<ISettingsService>();

    public static BackupViewModel Vm => Get<BackupViewModel>();

    public string Put(string cardPath, string text) => _dir.Write(Path.Combine("card", cardPath), text);

    public string OnCard(string cardPath) => Path.Combine(CardRoot, cardPath);

    /// <summary>Saves the card as it is now through the real LoadoutService (and its BackupService).</summary>
    public async Task<LoadoutInfo> SaveAsync(string name)
    {
        var result = await Get<ILoadoutService>().SaveAsync(Card, Destination, name, name, null, false, null);
        Assert.True(result.Succeeded, string.Join("; ", result.Failures));
        return (await Get<ILoadoutService>().ListAsync(Destination)).Single(l => l.FolderPath == result.FolderPath);
    }

    public async Task<LoadoutItemViewModel> RowAsync(string name)
    {
        // Device events a poll has posted run first, so the refresh below is the newest and its rows are the ones read.
        Dispatcher.UIThread.RunJobs();
        await Vm.RefreshCommand.ExecuteAsync(null);
        return Vm.Loadouts.Single(r => r.Name == name);
    }

    /// <summary>
    /// The detection service's current unit, as its polling would set it, with polling stopped (after a poll that was
    /// already running, so it can't replace the unit afterwards).
    /// </summary>
    public static void SetCurrentUnit(ConnectedDevice? device)
    {
        var detection = Get<IDeviceDetectionService>();
        var polling = (Task?)typeof(DeviceDetectionService).GetField("pollingTask", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(detection);
        detection.Stop();
        // Only its end matters here, not how it ended.
        polling?.ContinueWith(_ => { }, TaskScheduler.Default).Wait(TimeSpan.FromSeconds(30));
        typeof(DeviceDetectionService).GetProperty(nameof(IDeviceDetectionService.CurrentDevice))!.SetValue(detection, device);
    }

    /// <summary>The next file the platform's open or save picker hands back (null: the user cancels).</summary>
    public void AnswerPicker(string? path)
    {
        var provider = DispatchProxy.Create<IStorageProvider, PickerStandIn>();
        ((PickerStandIn)provider).Answer = path;
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Owner, provider);
    }

    /// <summary>Waits for a dialog of type T over the main window.</summary>
    public Task<T> DialogAsync<T>() where T : Window => Until(() => Owner.OwnedWindows.OfType<T>().FirstOrDefault(), typeof(T).Name);

    public static TControl Find<TControl>(Window dialog, string name) where TControl : Control =>
        dialog.GetLogicalDescendants().OfType<TControl>().Single(c => c.Name == name);

    /// <summary>Keeps a shown window as the desktop lifetime's main window (the program's dialogs open over it).</summary>
    private readonly IDisposable _mainWindow;

    public void Dispose()
    {
        foreach (var dialog in Owner.OwnedWindows.ToList())
        {
            dialog.Close();
        }
        SetCurrentUnit(null);
        Settings.Current.BackupDestinationPath = null;
        Owner.Close();
        _mainWindow.Dispose();
        _dir.Dispose();
    }

    public class PickerStandIn : DispatchProxy
    {
        public string? Answer;

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(IStorageProvider.SaveFilePickerAsync) => Task.FromResult(File()),
            nameof(IStorageProvider.OpenFilePickerAsync) =>
                Task.FromResult<IReadOnlyList<IStorageFile>>(Answer is null ? [] : [File()!]),
            _ => throw new NotSupportedException(method.Name),
        };

        private IStorageFile? File()
        {
            if (Answer is null)
            {
                return null;
            }
            var file = Create<IStorageFile, PickedFile>();
            ((PickedFile)file).Uri = new Uri(Answer);
            return file;
        }
    }

    public class PickedFile : DispatchProxy
    {
        public Uri Uri = null!;

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_Path" => Uri,
            "get_Name" => Path.GetFileName(Uri.LocalPath),
            _ => throw new NotSupportedException(method.Name),
        };
    }
}
