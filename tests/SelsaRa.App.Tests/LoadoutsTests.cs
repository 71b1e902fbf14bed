/*
 * Exercises the Loadouts page through BackupViewModel and the app's services: saving, listing,
 * loading, exporting, importing, renaming, deleting and name checks. Most tests build a
 * LoadoutsFixture, which sets up a temporary card and loadout folder. The tests then either drive
 * commands or call ILoadoutService directly. Commands that open a dialog or alert are started
 * unawaited, answered through the dialog's buttons, then awaited. The later tests construct
 * LoadoutService and RestoreService directly to cover pruning, a card lost mid-load, a full card
 * and a cancelled save. A synchronous progress reporter lets them act between two files.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.ViewModels;
using SelsaRa.App.Views;
using static SelsaRa.App.Tests.LoadoutsFixture;
using static SelsaRa.App.Tests.TestApp;

namespace SelsaRa.App.Tests;

/// <summary>The Loadouts page's jobs through the program's BackupViewModel, then the rules they rest on.</summary>
public class LoadoutsTests
{
    /// <summary>
    /// Held in ordinal order, as Files returns it. Tests append "loadout.json", which sorts after
    /// every entry here.
    /// </summary>
    private static readonly string[] SavedCard = ["PlayList.txt", "SOLRANEX/Howl.ph", "Sounds/Coyote/Howls/Lone Howl.wav", "Sounds/Prey/Rabbit/Cottontail.wav"];

    /// <summary>
    /// Relative paths use forward slashes and ordinal order, so the comparison doesn't depend on
    /// the platform's separator or culture.
    /// </summary>
    private static string[] Files(string folder) => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
        .Select(p => Path.GetRelativePath(folder, p).Replace('\\', '/')).Order(StringComparer.Ordinal).ToArray();

    [AvaloniaFact]
    public async Task SaveLoadout_CopiesTheCardIntoANamedFolderWithItsManifest()
    {
        using var fixture = new LoadoutsFixture();
        // The spaces around the name are trimmed: the folder below is "Opening Day".
        Vm.NewLoadoutName = " Opening Day ";
        Vm.NewLoadoutNote = "calm morning";
        await Vm.SaveLoadoutCommand.ExecuteAsync(null);

        var folder = Path.Combine(fixture.Destination, "Opening Day");
        // The unit's own files (OrderedList.txt, SoundsList.bin) stay on the unit; the playlist sits at the root.
        Assert.Equal([.. SavedCard, "loadout.json"], Files(folder));
        Assert.Equal("howl", File.ReadAllText(Path.Combine(folder, "Sounds/Coyote/Howls/Lone Howl.wav")));
        var row = Assert.Single(Vm.Loadouts);
        // 2 sounds in 2 categories and 1 SolraNex script, saved with a manifest, so not an earlier
        // backup.
        Assert.Equal(("Opening Day", "calm morning", 2, 2, 1, false), (row.Name, row.Note, row.Info.SoundFileCount,
            row.Info.CategoryCount, row.Info.SolraNexFileCount, row.IsEarlierBackup));
        Assert.Contains("Saved", Vm.StatusText);
        // A successful save clears the name box for the next one.
        Assert.Equal("", Vm.NewLoadoutName);

        // The same name again is refused, and the first loadout stays as it was.
        Vm.NewLoadoutName = "Opening Day";
        await Vm.SaveLoadoutCommand.ExecuteAsync(null);
        Assert.Contains("already exists", Vm.StatusText);
        Assert.Single(Vm.Loadouts);
    }

    [AvaloniaFact]
    public async Task List_MarksTheLoadoutThatMatchesTheUnit()
    {
        using var fixture = new LoadoutsFixture();
        await fixture.SaveAsync("Before");
        fixture.Put("Sounds/Crow/Calls/Crow.wav", "crow");
        await fixture.SaveAsync("After");
        // Written through the card folder's parent, this lands in the loadout folder as "Old
        // Backup". It holds category folders but no manifest, and it is listed as an earlier
        // backup.
        fixture.Put("../loadouts/Old Backup/Coyote/Howls/Lone Howl.wav", "howl");

        await Vm.RefreshCommand.ExecuteAsync(null);
        var rows = Vm.Loadouts.ToDictionary(r => r.Name);
        // Only After holds the card's current contents, including the crow.
        Assert.Equal((true, false, false), (rows["After"].MatchesUnit, rows["Before"].MatchesUnit, rows["Old Backup"].MatchesUnit));
        Assert.Equal((false, true), (rows["After"].IsEarlierBackup, rows["Old Backup"].IsEarlierBackup));
        // After counts the howl, the rabbit and the crow, each in its own category.
        Assert.Contains("3 sounds · 3 categories · 1 SolraNex script ·", rows["After"].MetaText);

        // With no unit connected nothing matches and nothing can be loaded.
        SetCurrentUnit(null);
        await Vm.RefreshCommand.ExecuteAsync(null);
        Assert.DoesNotContain(Vm.Loadouts, r => r.MatchesUnit || r.LoadCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task Load_MakesTheCardIdenticalToTheLoadoutAndKeepsTheLockedFiles()
    {
        using var fixture = new LoadoutsFixture();
        await fixture.SaveAsync("Opening Day");
        // From the card's side, the loadout will add back Cottontail, replace Lone Howl and
        // Howl.ph, and remove Crow and Extra.ph. That is the summary checked below.
        fixture.Put("Sounds/Crow/Calls/Crow.wav", "crow");
        File.Delete(fixture.OnCard("Sounds/Prey/Rabbit/Cottontail.wav"));
        fixture.Put("Sounds/Coyote/Howls/Lone Howl.wav", "howl, edited");
        fixture.Put("SOLRANEX/Howl.ph", "PLAY S2\r\nWAIT_SECONDS 1\r\nEND\r\n");
        fixture.Put("SOLRANEX/Extra.ph", "END\r\n");
        fixture.Put("Sounds/PlayList.txt", "Crow\r\n");
        // These two files, like SoundsList.bin, are expected to survive the load.
        fixture.Put("Sounds/SoundsList.txt", "locked");
        fixture.Put("Sounds/SoundsDirectory.txt", "locked");

        var row = await fixture.RowAsync("Opening Day");
        Assert.False(row.MatchesUnit);
        // The load waits on its confirm dialog, and the page stays busy until it is answered.
        var load = row.LoadCommand.ExecuteAsync(null);
        var confirm = await fixture.DialogAsync<ConfirmDialog>();
        Assert.Contains("1 sounds added, 1 replaced, 1 removed; 0 SolraNex scripts added, 1 replaced, 1 removed",
            Find<TextBlock>(confirm, "MessageText").Text);
        Assert.True(Vm.IsBusy);
        Click(confirm, "ConfirmButton");
        await load;
        SetCurrentUnit(fixture.Card); // the load restarts detection: stop it again

        Assert.Contains("Loaded", Vm.StatusText);
        // Locked firmware files stay; the unit's other loose files and the empty Crow folders go.
        Assert.Equal(["SOLRANEX/Howl.ph", "Sounds/Coyote/Howls/Lone Howl.wav", "Sounds/PlayList.txt", "Sounds/Prey/Rabbit/Cottontail.wav",
            "Sounds/SoundsDirectory.txt", "Sounds/SoundsList.bin", "Sounds/SoundsList.txt"], Files(fixture.CardRoot));
        Assert.False(Directory.Exists(fixture.OnCard("Sounds/Crow")));
        Assert.Equal("howl", File.ReadAllText(fixture.OnCard("Sounds/Coyote/Howls/Lone Howl.wav")));
        Assert.Equal("PLAY S1\r\nEND\r\n", File.ReadAllText(fixture.OnCard("SOLRANEX/Howl.ph")));
        Assert.False(File.Exists(fixture.OnCard("SOLRANEX/Extra.ph")));
        // After the load, the card and the loadout compare as equal.
        Assert.True((await fixture.RowAsync("Opening Day")).MatchesUnit);
    }

    [AvaloniaFact]
    public async Task Export_WritesTheLoadoutToTheZipThePickerGives()
    {
        using var fixture = new LoadoutsFixture();
        await fixture.SaveAsync("Opening Day");
        // The zip goes beside the loadout folder, not inside it.
        var zip = Path.Combine(fixture.Destination, "..", "Opening Day.zip");
        fixture.AnswerPicker(zip);
        await (await fixture.RowAsync("Opening Day")).ExportCommand.ExecuteAsync(null);

        using var archive = ZipFile.OpenRead(zip);
        // The archive holds the same relative paths as the saved folder.
        Assert.Equal([.. SavedCard, "loadout.json"], archive.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        Assert.Contains("Exported", Vm.StatusText);
    }

    [AvaloniaFact]
    public async Task Rename_MovesTheFolderAndRenamesTheLoadout()
    {
        using var fixture = new LoadoutsFixture();
        await fixture.SaveAsync("Opening Day");
        // Rename waits on its text dialog, which is filled in and confirmed below.
        var rename = (await fixture.RowAsync("Opening Day")).RenameCommand.ExecuteAsync(null);
        var dialog = await fixture.DialogAsync<TextInputDialog>();
        Find<TextBox>(dialog, "NameTextBox").Text = "Late Season";
        Click(dialog, "ConfirmButton");
        await rename;

        // The loadout folder is the only one in the destination, now under its new name.
        Assert.Equal(["Late Season"], Directory.GetDirectories(fixture.Destination).Select(Path.GetFileName));
        Assert.Equal("Late Season", Assert.Single(Vm.Loadouts).Name);

        // A name another loadout already has is refused with its message.
        await fixture.SaveAsync("Opening Day");
        rename = (await fixture.RowAsync("Late Season")).RenameCommand.ExecuteAsync(null);
        dialog = await fixture.DialogAsync<TextInputDialog>();
        Find<TextBox>(dialog, "NameTextBox").Text = "Opening Day";
        Click(dialog, "ConfirmButton");
        // The refusal appears as an alert while the command is still running.
        Assert.Contains("already exists", await Alert(fixture.Owner));
        await rename;
        // The refused rename leaves the folder where it was.
        Assert.True(Directory.Exists(Path.Combine(fixture.Destination, "Late Season")));
    }

    [AvaloniaFact]
    public async Task Delete_RemovesTheFolderAfterConfirming()
    {
        using var fixture = new LoadoutsFixture();
        await fixture.SaveAsync("Opening Day");
        var delete = (await fixture.RowAsync("Opening Day")).DeleteCommand.ExecuteAsync(null);
        Click(await fixture.DialogAsync<ConfirmDialog>(), "ConfirmButton");
        await delete;

        Assert.Empty(Directory.GetDirectories(fixture.Destination));
        Assert.Empty(Vm.Loadouts);
        // With the last loadout gone, the page shows its empty state.
        Assert.True(Vm.HasNoLoadouts);
    }

    [AvaloniaFact]
    public async Task ShowInFolder_SaysWhereTheFolderIsWhenNoFileManagerOpens()
    {
        // Where xdg-open exists, the command would open a real file manager instead of the alert
        // this test reads.
        Assert.SkipWhen(File.Exists("/usr/bin/xdg-open"), "This machine has a desktop handler to open folders.");
        using var fixture = new LoadoutsFixture();
        var saved = await fixture.SaveAsync("Opening Day");
        (await fixture.RowAsync("Opening Day")).ShowInFolderCommand.Execute(null);
        Assert.Contains(saved.FolderPath, await Alert(fixture.Owner));
    }

    [AvaloniaFact]
    public async Task Import_AddsTheArchiveAsANewLoadout()
    {
        using var fixture = new LoadoutsFixture();
        var saved = await fixture.SaveAsync("Opening Day");
        var zip = Path.Combine(fixture.Destination, "..", "shared.zip");
        // Exports through the service directly, so only the import runs through the page.
        await Get<ILoadoutService>().ExportAsync(saved, zip, null);
        fixture.AnswerPicker(zip);
        var import = Vm.ImportLoadoutCommand.ExecuteAsync(null);
        var confirm = await fixture.DialogAsync<ConfirmDialog>();
        // The confirm dialog summarises the manifest read from the zip, including the unit's
        // profile name.
        Assert.Contains("\"Opening Day\" (X360): 2 sounds in 2 categories, 1 SolraNex scripts", Find<TextBlock>(confirm, "MessageText").Text);
        Click(confirm, "ConfirmButton");
        await import;

        // The name is already taken, so the import lands in a numbered folder.
        Assert.Equal([.. SavedCard, "loadout.json"], Files(Path.Combine(fixture.Destination, "Opening Day (2)")));
        Assert.Equal(2, Vm.Loadouts.Count(r => r.Name == "Opening Day"));

        // A zip that isn't a loadout is refused before anything is extracted.
        using (var other = ZipFile.Open(zip = Path.Combine(fixture.Destination, "..", "other.zip"), ZipArchiveMode.Create))
        {
            // An archive whose only entry is a readme.
            other.CreateEntry("readme.txt");
        }
        fixture.AnswerPicker(zip);
        import = Vm.ImportLoadoutCommand.ExecuteAsync(null);
        Assert.Contains("it has no loadout.json", await Alert(fixture.Owner));
        await import;
        // Still only the original and the first import: nothing was extracted from the rejected
        // zip.
        Assert.Equal(2, Directory.GetDirectories(fixture.Destination).Length);
    }

    [AvaloniaFact]
    public async Task WhileBusy_TheShellRefusesThePagesEjectAndClose()
    {
        using var fixture = new LoadoutsFixture();
        var shell = Get<MainWindowViewModel>();
        SetCurrentUnit(fixture.Card); // the shell starts detection: stop it again
        // Starting on Settings shows that a refused navigation leaves the section unchanged.
        shell.NavigateToCommand.Execute(NavSection.Settings);
        var window = new MainWindow { DataContext = shell };
        window.Show();
        // Marks a loadout job as running, so the shell's guards apply.
        Vm.IsBusy = true;
        try
        {
            shell.NavigateToCommand.Execute(NavSection.Library);
            Assert.Contains("Please wait for it to finish before using this screen", await Alert(fixture.Owner));
            Assert.Equal(NavSection.Settings, shell.CurrentSection);

            var eject = shell.EjectCommand.ExecuteAsync(null);
            Assert.Contains("before closing", await Alert(fixture.Owner));
            await eject;
            // The refused eject leaves the card as the current unit.
            Assert.Same(fixture.Card, Get<IDeviceDetectionService>().CurrentDevice);

            window.Close();
            Assert.Contains("(or cancel it) before closing", await Alert(fixture.Owner));
            // The refused close keeps the window shown.
            Assert.True(window.IsVisible);
        }
        finally
        {
            // Busy is cleared first, because while busy the final Close would be refused again.
            Vm.IsBusy = false;
            window.DataContext = null;
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task LoadoutNames_AreValidatedBeforeSavingOrRenaming()
    {
        using var fixture = new LoadoutsFixture();
        Vm.NewLoadoutName = "Dawn: Coyotes";
        var save = Vm.SaveLoadoutCommand.ExecuteAsync(null);
        Assert.Contains("can't contain", await Alert(fixture.Owner));
        await save;
        // A refused name creates nothing, not even the loadout folder.
        Assert.False(Directory.Exists(fixture.Destination));

        var service = Get<ILoadoutService>();
        // Rejected names: blank names, path separators, wildcard and reserved characters, quotes,
        // a trailing dot or space, "..", and 101 characters.
        Assert.All(new[] { "", "  ", "a/b", "a\\b", "a?", "a*", "a|b", "a<b>", "\"a\"", "Dawn.", "Dawn ", "..", new string('a', 101) },
            name => Assert.NotNull(service.ValidateName(name)));
        // 100 characters is still accepted, so the limit sits between 100 and 101.
        Assert.All(new[] { "Opening Day 2", "Coyote & Fox - Late", new string('a', 100) }, name => Assert.Null(service.ValidateName(name)));
    }

    [Fact]
    public async Task PruneAutoSaved_KeepsTheNewestNAndTheProtectedOne()
    {
        using var dir = new TempDir();
        // Writes a manifest-only loadout folder with a created date in January.
        void Manifest(string name, int day, bool auto) => dir.Write(Path.Combine(name, LoadoutManifest.FileName), JsonSerializer.Serialize(
            new LoadoutManifest { Name = name, Created = new DateTime(2026, 1, day), IsAutoSaved = auto }));
        for (var day = 1; day <= 5; day++)
        {
            Manifest($"Auto {day}", day, true);
        }
        Manifest("Manual", 1, false);

        // Keep 2 with Auto 2 protected. The two newest, Auto 4 and Auto 5, stay, and so does Auto
        // 2. Auto 1 and Auto 3 are removed. Manual is not auto-saved and is never pruned.
        await new LoadoutService(new BackupService()).PruneAutoSavedAsync(dir.Root, 2, Path.Combine(dir.Root, "Auto 2"));
        Assert.Equal(["Auto 2", "Auto 4", "Auto 5", "Manual"], Directory.GetDirectories(dir.Root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Restore_ThatLosesTheCard_StopsWithItsMessage()
    {
        using var dir = new TempDir();
        foreach (var name in new[] { "1.wav", "2.wav", "3.wav" })
        {
            dir.Write($"loadout/Sounds/Coyote/Howls/{name}", name);
        }
        dir.Write("loadout/PlayList.txt", "Coyote\r\n");
        var root = Directory.CreateDirectory(dir.PathOf("card")).FullName;
        var card = new ConnectedDevice(new DriveInfo(root), DeviceProfileCatalog.X360);
        var reports = 0;
        // After the first sound is written the card goes away (its mount point no longer a folder).
        var result = await new RestoreService().RunAsync(card, dir.PathOf("loadout"), new Reporter(_ =>
        {
            // The second report comes after the first sound is written. The card folder is then
            // replaced by a plain file at the same path.
            if (++reports == 2)
            {
                Directory.Delete(root, true);
                File.WriteAllText(root, "");
            }
        }));

        // One of the three sounds was written before the card went away.
        Assert.True(result.WasInterrupted);
        Assert.Equal(["Your unit was disconnected before the load finished."], result.Failures);
        Assert.Equal(1, result.FilesRestored);
    }

    [Fact]
    public async Task Restore_WithoutRoomForIt_KeepsAFolderWhoseNameDiffersOnlyInCase()
    {
        using var dir = new TempDir();
        dir.Write("loadout/Sounds/Coyote/Howls/1.wav", "1");
        dir.Write("loadout/Sounds/Coyote/Howls/Big.wav", new byte[200_000]);
        var root = Directory.CreateDirectory(dir.PathOf("card")).FullName;
        // A 64 KiB tmpfs at the card root cannot hold the 200,000-byte sound. Mounting needs
        // privileges to do so.
        TestCard.Run("mount", "-t", "tmpfs", "-o", "size=64k", "tmpfs", root);
        try
        {
            // On the case-sensitive tmpfs, "coyote" is a different folder from the loadout's
            // "Coyote".
            var kept = Path.Combine(root, "Sounds", "coyote", "Howls", "1.wav");
            Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
            File.WriteAllText(kept, "1");
            var card = new ConnectedDevice(new DriveInfo(root), DeviceProfileCatalog.X360);

            var result = await new RestoreService().RunAsync(card, dir.PathOf("loadout"), null);

            Assert.StartsWith("Not enough free space on the device", Assert.Single(result.Failures));
            // The failed restore leaves that differently cased folder and its file in place.
            Assert.True(File.Exists(kept));
        }
        finally
        {
            // Unmounting lets the temporary directory be deleted afterwards.
            TestCard.Run("umount", root);
        }
    }

    [Fact]
    public async Task CancelledSave_LeavesNoPartLoadoutBehind()
    {
        using var dir = new TempDir();
        dir.Write("card/Sounds/Coyote/Howls/1.wav", "1");
        dir.Write("card/Sounds/Coyote/Howls/2.wav", "2");
        dir.Write("card/Sounds/Coyote/Howls/3.wav", "3");
        var card = new ConnectedDevice(new DriveInfo(dir.PathOf("card")), DeviceProfileCatalog.X360);
        using var cancel = new CancellationTokenSource();
        var result = await new LoadoutService(new BackupService()).SaveAsync(
            card, dir.PathOf("loadouts"), "Dawn", "Dawn", null, false, new Reporter(p => { if (p.PercentComplete > 0) cancel.Cancel(); }), cancel.Token);

        Assert.True(result.WasCancelled);
        // The partly written loadout folder has been removed.
        Assert.Empty(Directory.GetDirectories(dir.PathOf("loadouts")));
    }

    /// <summary>Reports on the calling thread, so a test can act between two files.</summary>
    private sealed class Reporter(Action<BackupProgress> onReport) : IProgress<BackupProgress>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts through the captured synchronization context, this
        /// calls straight through before the service goes on.
        /// </summary>
        public void Report(BackupProgress value) => onReport(value);
    }
}
