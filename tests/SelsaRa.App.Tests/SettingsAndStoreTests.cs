using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;
using SelsaRa.App.ViewModels;
using static SelsaRa.App.Tests.TestApp;

namespace SelsaRa.App.Tests;

/// <summary>The Settings and Sound Store pages with the program's services and the stand-in server.</summary>
public sealed class SettingsAndStoreTests(StandInServer server) : IDisposable
{
    public void Dispose() => server.Post("/test/reset", new { });

    /// <summary>
    /// The folder that store downloads unpack into, under the test home directory. The download
    /// test compares the files found here with the pack's file list.
    /// </summary>
    private static readonly string SoundsFolder = Path.Combine(TestApp.Home, "Documents", "BELTELIX", "Sounds");

    [AvaloniaFact]
    public void UiScale_IsAppliedToTheWindowAtOnce_AndKeptWithTheOtherSettingsAcrossARestart()
    {
        Assert.NotNull(App.Services);
        var settings = Get<SettingsViewModel>();
        var main = Get<MainWindowViewModel>();
        try
        {
            // The change reaches MainWindowViewModel's scale straight away, with no save or
            // restart in between.
            settings.UiScale = 1.25;
            settings.PreserveFileNamesOnCopy = true;
            Assert.Equal(1.25, main.UiScale);

            // A new SettingsService reads what was saved to disk, standing in for the next start
            // of the program.
            var restarted = new SettingsService().Current;
            Assert.Equal((1.25, true), (restarted.UiScale, restarted.PreserveFileNamesOnCopy));
        }
        finally
        {
            // Reset in finally because the same SettingsViewModel instance serves the other tests.
            settings.UiScale = 1.0;
            settings.PreserveFileNamesOnCopy = false;
        }
    }

    [AvaloniaFact]
    public void CtrlF11_ShowsAndHidesTheRemoteCheckButton()
    {
        var main = Get<MainWindowViewModel>();
        using var window = new MainWindowStandIn(new MainWindow { DataContext = main });
        main.NavigateToCommand.Execute(NavSection.Settings);
        window.Window.UpdateLayout();
        // The button exists on the settings page but starts hidden. Single fails the test if there
        // is no such button or more than one.
        var button = window.Window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Remote Check");
        Assert.False(button.IsVisible);

        // The same Ctrl+F11 press both shows and hides the button by toggling ShowRemoteCheck.
        window.Window.KeyPress(Key.F11, RawInputModifiers.Control, PhysicalKey.F11, null);
        Assert.True(Get<SettingsViewModel>().ShowRemoteCheck);
        Assert.True(button.IsVisible);

        window.Window.KeyPress(Key.F11, RawInputModifiers.Control, PhysicalKey.F11, null);
        Assert.False(button.IsVisible);
    }

    [AvaloniaFact]
    public async Task CopyDiagnostics_PutsTheReportOnTheClipboard()
    {
        using var window = new MainWindowStandIn();
        var settings = Get<SettingsViewModel>();

        await settings.CopyDiagnosticsCommand.ExecuteAsync(null);

        Assert.Equal("The diagnostics report was copied to the clipboard.", settings.StatusText);
        Assert.StartsWith("Diagnostics report, ", await window.ClipboardTextAsync());
    }

    [AvaloniaFact]
    public void OpenLogFolder_OpensItOrSaysWhyNot()
    {
        var settings = Get<SettingsViewModel>();

        settings.OpenLogFolderCommand.Execute(null);

        Assert.True(Directory.Exists(Path.GetDirectoryName(ErrorLog.FilePath)));
        // Either message is accepted because opening a folder depends on the desktop the tests run
        // on; the folder itself must exist either way.
        Assert.Matches("^(The log folder was opened\\.|The log folder couldn't be opened: .+)$", settings.StatusText);
    }

    [AvaloniaFact]
    public void ClearLogs_DeletesTheLogsAndTheirOldFiles()
    {
        var settings = Get<SettingsViewModel>();
        // A first clear removes logs left by earlier tests, so exactly three files exist when the
        // count is checked.
        settings.ClearLogsCommand.Execute(null);
        // Writing an error creates the error log's file; with the .old copy and the sound check
        // log, that makes three files.
        ErrorLog.Write("Test", new IOException("disk gone"));
        File.WriteAllText(ErrorLog.FilePath + ".old", "older");
        File.WriteAllText(SoundCheckLog.FilePath, "checked");

        settings.ClearLogsCommand.Execute(null);

        Assert.Equal("Cleared 3 log file(s).", settings.StatusText);
        Assert.False(File.Exists(ErrorLog.FilePath) || File.Exists(ErrorLog.FilePath + ".old") || File.Exists(SoundCheckLog.FilePath));
        // Clearing again with nothing left gives its own message rather than a count of 0.
        settings.ClearLogsCommand.Execute(null);
        Assert.Equal("The logs were already clean.", settings.StatusText);
    }

    [AvaloniaFact]
    public async Task DiagnosticsReport_DescribesTheCard_OrSaysNoneIsConnected()
    {
        using var card = new SampleCard();
        // GetResult blocks, so each call to this helper is wrapped in Task.Run to keep that wait
        // off the test's UI thread.
        string Report(IDeviceDetectionService detection) =>
            new DiagnosticsService(Get<ISettingsService>(), detection, Get<IPlaylistService>()).BuildReportAsync().GetAwaiter().GetResult();

        // A fresh DeviceDetectionService stands in for a computer with no card, and the report
        // then leaves out the Playlist line.
        var none = await Task.Run(() => Report(new DeviceDetectionService(Get<IPlaylistService>())));
        Assert.Contains("\nUnit: none connected\n", none);
        Assert.DoesNotContain("Playlist:", none);

        // With the sample card's detection, the report gives the model, the volume label and 5
        // sounds, and says the dirty flag and fragmentation are not available.
        var with = await Task.Run(() => Report(card.Detection));
        Assert.Contains($"\nUnit: BELTELIX X360 ({card.Device.VolumeLabel})\nSounds: 5 of ", with);
        Assert.Contains("\nPlaylist: present\n", with);
        Assert.Contains("\nFiles the unit can't play: 0\n", with);
        Assert.Contains("\nDirty flag: not available\n", with);
        Assert.Contains("\nFragmentation: not available\n", with);
    }

    [AvaloniaFact]
    public async Task SignIn_RefusesAWrongPassword_ThenKeepsTheKeyForTheNextStart()
    {
        // Starts with no stored key, so the first view model begins signed out.
        Get<ISoundStoreCredentialStore>().Clear();
        var store = new SoundStoreViewModel(Get<ISoundStoreApiService>(), Get<ISoundStoreCredentialStore>());
        store.Username = "hunter@example.com";
        store.Password = "wrong";
        await store.SignInCommand.ExecuteAsync(null);
        Assert.Equal("Wrong e-mail address or password.", store.StatusText);
        Assert.False(store.IsSignedIn);

        store.Password = "stand-in";
        await store.SignInCommand.ExecuteAsync(null);
        Assert.True(store.IsSignedIn, store.StatusText);

        // A second view model over the same credential store stands in for a restart. It is signed
        // in from the stored key alone and, once no longer busy, shows no status.
        var restarted = new SoundStoreViewModel(Get<ISoundStoreApiService>(), Get<ISoundStoreCredentialStore>());
        Assert.True(restarted.IsSignedIn);
        await TestApp.Until(() => !restarted.IsBusy);
        Assert.Equal("", restarted.StatusText);
    }

    [AvaloniaFact]
    public async Task PurchasedPacks_AreListed_AndOneDownloadsUnpackedIntoTheSoundsFolder()
    {
        var store = await SignedInAsync();
        Assert.True(store.HasNoPacks);

        server.Post("/test/purchases", new { dlc_id = "COYOTE-CLASSICS" });
        await store.RefreshCommand.ExecuteAsync(null);
        var pack = Assert.Single(store.Packs);
        Assert.Equal("COYOTE-CLASSICS", pack.DlcId);
        Assert.False(store.HasNoPacks);

        await store.DownloadCommand.ExecuteAsync(pack);
        Assert.Equal(100, store.DownloadPercent);
        var folder = Path.Combine(SoundsFolder, "COYOTE-CLASSICS");
        Assert.Equal($"COYOTE-CLASSICS was downloaded to {folder}.", store.StatusText);
        // Paths are made relative, given forward slashes and sorted, so they compare with the
        // pack's list whatever the platform's separator or enumeration order.
        Assert.Equal(pack.Files.Order(), Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/')).Order());
    }

    [AvaloniaFact]
    public async Task SignOut_ForgetsTheKey()
    {
        var store = await SignedInAsync();

        store.SignOutCommand.Execute(null);

        Assert.False(store.IsSignedIn);
        // Signing out also removes the key from the credential store, so a new view model starts
        // signed out.
        Assert.Null(Get<ISoundStoreCredentialStore>().LoadApiKey());
        Assert.False(new SoundStoreViewModel(Get<ISoundStoreApiService>(), Get<ISoundStoreCredentialStore>()).IsSignedIn);
    }

    [AvaloniaFact]
    public async Task ARefusedStoredKey_IsCleared_AndAsksToSignInAgain()
    {
        Get<ISoundStoreCredentialStore>().SaveApiKey("key-no-longer-valid");

        var store = new SoundStoreViewModel(Get<ISoundStoreApiService>(), Get<ISoundStoreCredentialStore>());
        await TestApp.Until(() => !store.IsSignedIn);

        Assert.Equal("Your sign-in has expired. Please sign in again.", store.StatusText);
        Assert.Null(Get<ISoundStoreCredentialStore>().LoadApiKey());
    }

    private static async Task<SoundStoreViewModel> SignedInAsync()
    {
        Get<ISoundStoreCredentialStore>().Clear();
        var store = new SoundStoreViewModel(Get<ISoundStoreApiService>(), Get<ISoundStoreCredentialStore>())
        {
            Username = "hunter@example.com",
            Password = "stand-in",
        };
        await store.SignInCommand.ExecuteAsync(null);
        Assert.True(store.IsSignedIn);
        return store;
    }
}
