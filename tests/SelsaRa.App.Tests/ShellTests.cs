using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;
using SelsaRa.App.ViewModels;
using SelsaRa.App.Views;
using static SelsaRa.App.Tests.TestApp;

namespace SelsaRa.App.Tests;

/// <summary>The main window's own jobs, driven by clicks and keys on the real window.</summary>
public class ShellTests
{
    /// <summary>
    /// Finds a navigation button by the NavSection passed as its command parameter; Single requires
    /// exactly one button per section.
    /// </summary>
    private static Button Nav(Shell shell, NavSection section) =>
        shell.Window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.CommandParameter, section));

    [AvaloniaFact]
    public async Task EveryEntryShowsItsPage_AndLoadoutWorkKeepsItsPagesShut()
    {
        Assert.NotNull(App.Services);
        using var shell = await Shell.OpenAsync();
        // The page host is the one content control, other than a button, whose content is a page
        // view model. Its presenter's child is the page shown, which is MenuBuilderView at start.
        var host = shell.Window.GetLogicalDescendants().OfType<ContentControl>().Single(c => c is not Button && c.Content is ViewModelBase);
        Assert.IsType<MenuBuilderView>(host.Presenter!.Child);

        var pages = new Dictionary<NavSection, Type>
        {
            [NavSection.Library] = typeof(LibraryView),
            [NavSection.Categories] = typeof(CategoriesView),
            [NavSection.MenuBuilder] = typeof(MenuBuilderView),
            [NavSection.SolraNexEditor] = typeof(SolraNexEditorView),
            [NavSection.FoxData] = typeof(PlaceholderView),
            [NavSection.Backup] = typeof(BackupView),
            [NavSection.SoundStore] = typeof(SoundStoreView),
            [NavSection.Settings] = typeof(SettingsView),
        };
        // Comparing the sorted keys with every enum value makes the test fail if a section is
        // added without a page here.
        Assert.Equal(Enum.GetValues<NavSection>(), pages.Keys.Order());
        foreach (var (section, view) in pages)
        {
            Ui.Click(Nav(shell, section));
            Assert.Equal(section, shell.ViewModel.CurrentSection);
            Assert.IsType(view, host.Presenter!.Child);
            // After each click, only the clicked section's nav button carries the active class.
            Assert.Equal([section], Enum.GetValues<NavSection>().Where(s => Nav(shell, s).Classes.Contains("active")));
        }

        // While a loadout is loaded onto the unit, the pages that read or write the card refuse with an alert.
        var backup = Get<BackupViewModel>();
        // Both flags are set together to mark loadout work, and the finally block clears them
        // because the BackupViewModel is shared.
        backup.IsBusy = true;
        backup.IsRestoring = true;
        try
        {
            Ui.Click(Nav(shell, NavSection.Library));
            var alert = await shell.DialogAsync<AlertDialog>("Operation In Progress");
            Assert.Contains("being loaded onto your unit", alert.MessageText.Text);
            Ui.Click(alert, "OK");
            Assert.False(alert.IsVisible);
            // The refused click leaves the window on Settings, the last section the loop above
            // clicked.
            Assert.Equal(NavSection.Settings, shell.ViewModel.CurrentSection);

            // The SolraNex editor page still opens while the flags are set.
            Ui.Click(Nav(shell, NavSection.SolraNexEditor));
            Assert.IsType<SolraNexEditorView>(host.Presenter!.Child);
        }
        finally
        {
            backup.IsRestoring = false;
            backup.IsBusy = false;
        }
    }

    [AvaloniaFact]
    public async Task DismissedVersionStaysDismissedAfterARestart_ANewerOneShowsAgain()
    {
        var settings = Get<ISettingsService>();
        // Cleared first so the 1.1.0 notice shows whatever an earlier test left.
        settings.Current.DismissedUpdateVersion = null;
        var updateCheck = Get<IUpdateCheckService>();
        try
        {
            using (var shell = await Shell.OpenAsync())
            {
                await TestApp.Until(() => shell.ViewModel.IsUpdateAvailable);
                Assert.Contains("Version 1.1.0 is available", shell.ViewModel.UpdateMessage);
                Ui.Click(shell.Window, "Dismiss");
                Assert.False(shell.ViewModel.IsUpdateAvailable);
            }

            // What the next start reads from disk.
            Assert.Equal("1.1.0", new SettingsService().Current.DismissedUpdateVersion);
            // Wraps the real update check so the test can wait until the restarted window's check
            // has answered before asserting that no notice appeared.
            var check = new AnsweredUpdateCheck(updateCheck);
            // A new SettingsService replaces the shared one and reads the dismissed version from
            // disk, as a real restart would.
            using (var restarted = await Shell.OpenAsync(new SettingsService(), check))
            {
                // Waiting for the answer plus one Settle lets the view model act on it; asserting
                // before that could pass only because the check hadn't run yet.
                await check.Answered.Task;
                Ui.Settle();
                Assert.False(restarted.ViewModel.IsUpdateAvailable);
            }

            using var http = new HttpClient();
            await http.PostAsync(Environment.GetEnvironmentVariable("SELSARA_SERVER_URL") + "/test/data/update.json",
                new StringContent("""{"version": "1.2.0"}"""));
            using var newer = await Shell.OpenAsync(new SettingsService());
            await TestApp.Until(() => newer.ViewModel.IsUpdateAvailable);
            Assert.Contains("1.2.0", newer.ViewModel.UpdateMessage);
        }
        finally
        {
            using var http = new HttpClient();
            // Resets the server's update answer and saves the cleared dismissed version, so later
            // tests see the notice again.
            await http.PostAsync(Environment.GetEnvironmentVariable("SELSARA_SERVER_URL") + "/test/reset", new StringContent("{}"));
            settings.Current.DismissedUpdateVersion = null;
            settings.Save();
        }
    }

    [AvaloniaFact]
    public async Task ClosingWaitsForCardAndLoadoutWork_AndAsksBeforeDroppingUnsavedEdits()
    {
        var backup = Get<BackupViewModel>();
        var playlist = Get<MenuBuilderViewModel>();
        using var shell = await Shell.OpenAsync();
        try
        {
            // With backup work busy, Close shows an alert instead of closing, and the window stays
            // open after OK.
            backup.IsBusy = true;
            shell.Window.Close();
            var alert = await shell.DialogAsync<AlertDialog>("Operation In Progress");
            Ui.Click(alert, "OK");
            backup.IsBusy = false;
            Assert.True(shell.Window.IsVisible);

            // While the device work gate is held, Close names the held work in its alert. The
            // using block disposes the handle from TryAcquire when it ends.
            using (Get<IDeviceWorkGate>().TryAcquire("changing the radio channel"))
            {
                shell.Window.Close();
                alert = await shell.DialogAsync<AlertDialog>("Please wait");
                Assert.Contains("Please wait for changing the radio channel to finish before closing", alert.MessageText.Text);
                // Escape dismisses the alert, and the window again stays open.
                Ui.Press(alert, PhysicalKey.Escape);
                Assert.False(alert.IsVisible);
                Assert.True(shell.Window.IsVisible);
            }

            // With no work running, unsaved playlist edits bring a confirm prompt: Cancel keeps
            // the window open, and Close Without Saving closes it.
            playlist.IsDirty = true;
            shell.Window.Close();
            var prompt = await shell.DialogAsync<ConfirmDialog>("Unsaved Changes");
            Assert.Contains("unsaved changes in Current Playlist", prompt.MessageText.Text);
            Ui.Click(prompt, "Cancel");
            Assert.True(shell.Window.IsVisible);

            shell.Window.Close();
            prompt = await shell.DialogAsync<ConfirmDialog>("Unsaved Changes");
            Ui.Click(prompt, "Close Without Saving");
            Assert.False(shell.Window.IsVisible);
        }
        finally
        {
            backup.IsBusy = false;
            playlist.IsDirty = false;
            // Leaves the shared playlist view model clean and with auto-save resumed for later
            // tests.
            playlist.ResumeAutoSave();
        }
    }

    [AvaloniaFact]
    public async Task CheatCodeSwitchesTheWording_PersistsItAndSaysSo()
    {
        var settings = Get<ISettingsService>();
        var before = Wording.UseLoadouts;
        PhysicalKey[] code = [PhysicalKey.ArrowUp, PhysicalKey.ArrowUp, PhysicalKey.ArrowDown, PhysicalKey.ArrowDown,
            PhysicalKey.ArrowLeft, PhysicalKey.ArrowRight, PhysicalKey.ArrowLeft, PhysicalKey.ArrowRight, PhysicalKey.B, PhysicalKey.A];
        using var shell = await Shell.OpenAsync();
        var loadouts = Nav(shell, NavSection.Backup);
        // The Backup page is opened first so its nav button's text can be checked after the
        // wording switches.
        Ui.Click(loadouts);
        try
        {
            // A third Up still counts as the code's first two.
            Ui.Press(shell.Window, [PhysicalKey.ArrowUp, .. code]);
            // The same code turns the wording on or back off, so the expected title depends on the
            // wording the test started with.
            var alert = await shell.DialogAsync<AlertDialog>(before ? "Cheat Code Reversed" : "Cheat Code Accepted");
            Assert.Equal(!before, Wording.UseLoadouts);
            // A fresh SettingsService shows the new wording was saved to disk, not only set in
            // memory.
            Assert.Equal(!before, new SettingsService().Current.UseLoadoutWording);
            Assert.Equal(before ? "Playlists" : "Loadouts", loadouts.Content);
            Ui.Click(alert, "OK");

            // A key with a modifier breaks the sequence.
            Ui.Press(shell.Window, code[..8]);
            Ui.Press(shell.Window, RawInputModifiers.Shift, PhysicalKey.B);
            Ui.Press(shell.Window, PhysicalKey.A);
            Assert.DoesNotContain(shell.Window.OwnedWindows, w => w.Title!.StartsWith("Cheat Code"));
            Assert.Equal(!before, Wording.UseLoadouts);

            // A clean run of the whole code switches the wording back to where it began.
            Ui.Press(shell.Window, code);
            alert = await shell.DialogAsync<AlertDialog>(before ? "Cheat Code Accepted" : "Cheat Code Reversed");
            Assert.Equal(before, new SettingsService().Current.UseLoadoutWording);
            Assert.Equal(before ? "Loadouts" : "Playlists", loadouts.Content);
            Ui.Click(alert, "OK");
        }
        finally
        {
            // Wording and the saved setting are shared by every test, so both are restored even if
            // an assert failed.
            Wording.Set(before);
            settings.Current.UseLoadoutWording = before;
            settings.Save();
        }
    }

    /// <summary>The program's update check, telling the test when the window's own check has had its answer.</summary>
    private sealed class AnsweredUpdateCheck(IUpdateCheckService check) : IUpdateCheckService
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops the awaiting test's code from running inline inside
        /// CheckAsync's finally block.
        /// </summary>
        public TaskCompletionSource Answered { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task<UpdateCheckResult> CheckAsync()
        {
            try
            {
                return await check.CheckAsync();
            }
            finally
            {
                // Set in finally so the test is released even when the wrapped check throws;
                // TrySetResult ignores any later calls.
                Answered.TrySetResult();
            }
        }

        public bool TryOpenDownloadPage(string url) => check.TryOpenDownloadPage(url);
    }
}
