/*
 * Runs each unit tool end to end on the headless app. A coordinator is built from App.Services but
 * given the sample card's detection service; the test answers its dialogs by control name, then
 * checks the files, scripts and playlist left on the card. The helpers wait for a control to show,
 * click it, and read the result before pressing OK. The last test runs every job against a missing
 * unit, a busy playlist page, a held work gate and unsaved edits, and checks each refusal.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;
using SelsaRa.App.ViewModels;
using SelsaRa.App.Views;
using static SelsaRa.App.Tests.TestApp;

namespace SelsaRa.App.Tests;

/// <summary>
/// The unit tools (erase, clean-up names, unit firmware, auto sort, import from an older unit, remote list check), each
/// through its coordinator or service with the program's own services, over the sample card in a temporary folder.
/// </summary>
public sealed class UnitToolsTests
{
    /// <summary>The coordinator as App builds it, but watching the given detection service.</summary>
    private static T Make<T>(IDeviceDetectionService detection, params object[] more) =>
        ActivatorUtilities.CreateInstance<T>(App.Services!, [detection, .. more]);

    /// <summary>
    /// A control name the dialog lacks makes the probe throw instead of timing out.
    /// </summary>
    private static Task Shown(Window dialog, string control) => Until(() => dialog.FindControl<Control>(control)!.IsVisible);

    private static string Text(Window dialog, string block) => dialog.FindControl<TextBlock>(block)!.Text!;

    /// <summary>Answers the job's dialog: waits for it to reach <paramref name="button"/>, clicks it, and returns its result text once OK shows.</summary>
    private static async Task<string> AnswerAsync(Window dialog, string button, string result = "ResultText")
    {
        await Shown(dialog, button);
        Click(dialog, button);
        await Shown(dialog, "OkButton");
        // The result is read while the dialog is still open, before OK is pressed.
        var text = Text(dialog, result);
        Click(dialog, "OkButton");
        return text;
    }

    /// <summary>The message of the alert the job opens (a refusal, or its closing report), once the job has ended.</summary>
    private static async Task<string> AlertMessageAsync(MainWindowStandIn main, Task job)
    {
        // The alert is answered before the job is awaited, so a job still waiting on it can end;
        // splitting only at the first ": " keeps any colons inside the message.
        var text = await Alert(main.Window);
        await job;
        return text.Split(": ", 2)[1];
    }

    [AvaloniaFact]
    public async Task EraseAllSounds_BacksUpFirst_ThenEmptiesSoundsButKeepsTheLockedFilesAndScripts()
    {
        Assert.NotNull(App.Services);
        using var card = new SampleCard();
        using var main = new MainWindowStandIn();
        using var backup = new TempDir();
        string result;
        // SoundsList.txt gets known content, so the check after erasing shows that this file, and
        // nothing else, stays in Sounds.
        File.WriteAllText(card.Sound("SoundsList.txt"), "Coyote\r\n");
        var settings = Get<ISettingsService>().Current;
        // The backup goes to a temporary folder; the setting is shared by the whole run, so the
        // finally block clears it and stops detection.
        settings.BackupDestinationPath = backup.Root;
        try
        {
            var job = Make<EraseUnitCoordinator>(card.Detection).RunAsync();
            result = await AnswerAsync(await main.DialogAsync<EraseUnitDialog>(), "EraseButton");
            await job;
        }
        finally
        {
            settings.BackupDestinationPath = null;
            card.Detection.Stop();
        }

        Assert.StartsWith("Done.", result);
        // Only SoundsList.txt remains under Sounds, both SolraNex scripts survive, and the backup
        // holds a copy of a sound from the card.
        Assert.Equal([card.Sound("SoundsList.txt")], Directory.EnumerateFileSystemEntries(card.Device.SoundsPath));
        Assert.Equal(2, card.Device.EnumerateSolraNexFiles().Count());
        Assert.Contains(Directory.EnumerateFiles(backup.Root, "Lone Howl.wav", SearchOption.AllDirectories), _ => true);
    }

    [AvaloniaFact]
    public async Task CleanUpFileNames_StripsPrefixes_ScriptsAndPlaylistFollow_ProtectedFolderAndClashesStay()
    {
        using var card = new SampleCard();
        using var main = new MainWindowStandIn();
        // One sound gets an "LX " prefix, and the script and playlist are made to name it that
        // way, so the clean-up must carry through to both.
        File.Move(card.Sound("Coyote/Howls/Lone Howl.wav"), card.Sound("Coyote/Howls/LX Lone Howl.wav"));
        var script = Path.Combine(card.Device.SolraNexPath, "Howl Sequence.ph");
        foreach (var file in new[] { script, card.Device.PlaylistPath })
            File.WriteAllText(file, File.ReadAllText(file).Replace("Lone Howl.wav", "LX Lone Howl.wav"));
        // The "FX " copy would clean up to Cottontail Distress.wav, which already exists; it and
        // the prefixed file in the protected imported folder must both keep their names.
        File.Copy(card.Sound("Prey/Rabbit/Cottontail Distress.wav"), card.Sound("Prey/Rabbit/FX Cottontail Distress.wav"));
        Directory.CreateDirectory(card.Sound("ProHunt Imported"));
        File.Copy(card.Sound("Prey/Rabbit/Cottontail Distress.wav"), card.Sound("ProHunt Imported/AB Imported Call.wav"));

        var job = Make<TidyNamesCoordinator>(card.Detection).RunAsync();
        var dialog = await main.DialogAsync<TidyNamesDialog>();
        await Shown(dialog, "RenameButton");
        dialog.FindControl<CheckBox>("BackupCheckBox")!.IsChecked = false;
        var result = await AnswerAsync(dialog, "RenameButton");
        await job;
        card.Detection.Stop();

        Assert.StartsWith("Done. 1 file name cleaned up, 1 SolraNex script updated to match, 1 playlist entry updated.", result);
        Assert.Contains("1 file was left as it was", result);
        Assert.True(File.Exists(card.Sound("Coyote/Howls/Lone Howl.wav")));
        Assert.Contains("SELECT_SOUND S1 \"Sounds\\Coyote\\Howls\\Lone Howl.wav\"", File.ReadAllText(script));
        Assert.DoesNotContain("LX ", File.ReadAllText(card.Device.PlaylistPath));
        Assert.True(File.Exists(card.Sound("Prey/Rabbit/FX Cottontail Distress.wav")));
        Assert.True(File.Exists(card.Sound("ProHunt Imported/AB Imported Call.wav")));
    }

    [AvaloniaFact]
    public async Task UpdateUnitFirmware_ReadsTheUnitsVersion_PutsTheVerifiedFileAtTheRoot_AndRemovesACopyThatDoesntMatch()
    {
        using var card = new SampleCard();
        using var main = new MainWindowStandIn();
        // The version file at the card's root says 2.13.1, which the dialog compares with the
        // current version the firmware service reports.
        File.WriteAllText(Path.Combine(card.Device.RootPath, UnitVersionFile.FileName), "2.13.1\r\n");

        var job = Make<UnitFirmwareCoordinator>(card.Detection).RunAsync();
        var dialog = await main.DialogAsync<UnitFirmwareDialog>();
        await Shown(dialog, "StartButton");
        Assert.Equal("Your unit has firmware 2.13.1. The current version is 2.14.0.", Text(dialog, "DetailText"));
        var result = await AnswerAsync(dialog, "StartButton", "HeadlineText");
        await job;
        card.Detection.Stop();

        Assert.Equal("The firmware is on your unit", result);
        var copy = Path.Combine(card.Device.RootPath, "X360.BIN");
        var lookup = await Get<IUnitFirmwareService>().LookupAsync(DeviceModel.X360, default);
        // The copy at the root must hash to the SHA-256 that the firmware service looks up for the
        // same model.
        Assert.Equal(lookup.Info!.Sha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(copy))), ignoreCase: true);

        // The read-back from the card doesn't match what was downloaded: the copy goes.
        var copyToUnit = typeof(UnitFirmwareCoordinator).GetMethod("CopyToUnit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // settings.dat, a file already on the card, is passed as the staged download with a hash
        // it doesn't have; the call returns the refusal text and deletes the X360.BIN written
        // above.
        var staged = Path.Combine(card.Device.RootPath, "settings", "settings.dat");
        Assert.Equal("The file on your unit didn't match the download, so it was removed. Please try again.",
            copyToUnit.Invoke(null, [staged, copy, new string('0', 64)]));
        Assert.False(File.Exists(copy));
    }

    [AvaloniaFact]
    public async Task AutoSort_MovesSoundsToTheLibrarysFolders_PicksAFreeName_AndLeavesProHuntImportedAlone()
    {
        using var card = new SampleCard();
        using var main = new MainWindowStandIn();
        // A Pup Distress.wav already in Coyote/Distress makes the sound sorted there take the free
        // name "Pup Distress (2).wav".
        Directory.CreateDirectory(card.Sound("Coyote/Distress"));
        File.Copy(card.Sound("Prey/Rabbit/Cottontail Distress.wav"), card.Sound("Coyote/Distress/Pup Distress.wav"));
        Directory.CreateDirectory(card.Sound("ProHunt Imported"));
        // Woodpecker.xfp moves into the protected imported folder, which auto sort must skip; the
        // sound list cache is dropped because the files changed behind the device object.
        File.Move(card.Sound("Prey/Birds/Woodpecker.xfp"), card.Sound("ProHunt Imported/Woodpecker.xfp"));
        card.Device.InvalidateSoundListCache();

        var job = Make<AutoSortCoordinator>(card.Detection).RunAsync();
        var picker = await main.DialogAsync<ListPickerDialog>();
        picker.FindControl<ListBox>("OptionsList")!.SelectedItem = "Species";
        Click(picker, "ConfirmButton");
        var confirm = await main.DialogAsync<ConfirmDialog>();
        // One of five sound files moves, and Coyote/Distress already exists, so no folder is
        // created.
        Assert.StartsWith("1 of 5 sound files will move (0 new folders).", Text(confirm, "MessageText"));
        Click(confirm, "ConfirmButton");
        var report = await AlertMessageAsync(main, job);
        card.Detection.Stop();

        Assert.StartsWith("1 sound files moved", report);
        Assert.True(File.Exists(card.Sound("Coyote/Distress/Pup Distress (2).wav")));
        Assert.False(File.Exists(card.Sound("Coyote/Howls/Pup Distress.wav")));
        Assert.True(File.Exists(card.Sound("ProHunt Imported/Woodpecker.xfp")));
        Assert.Contains("\tDistress\r\n\t\tPup Distress (2).wav", File.ReadAllText(card.Device.PlaylistPath));
    }

    [AvaloniaFact]
    public async Task ImportFromAnOlderUnit_WaitsWhileBusy_ThenCopiesItsCategoriesUnderItsName_AndPreflightRefusesPastTheFileLimit()
    {
        using var card = new SampleCard();
        using var main = new MainWindowStandIn();
        using var old = new TempDir();
        // The old unit holds four numbered copies of one sound; its categories.txt lists 000 and
        // 001 under COYOTE and 002 under PREY.
        foreach (var name in new[] { "001 Coyote Howl.wav", "002 Coyote Pup.wav", "003 Rabbit Squeal.wav", "004 Crow Call.wav" })
            old.Write("Sounds/" + name, File.ReadAllBytes(card.Sound("Coyote/Howls/Lone Howl.wav")));
        // The indexes count from zero in file order: 000 is "001 Coyote Howl.wav" and 002 is "003
        // Rabbit Squeal.wav"; the fourth file is in no category and ends up at the top of the
        // import folder, its number dropped.
        old.Write("Sounds/categories.txt", "COYOTE\r\n000\r\n001\r\nPREY\r\n002\r\n");
        Assert.True(LegacyUnitCatalog.TryMatch("XWAVE", out var profile));
        var scan = LegacyUnitScanner.Scan(old.Root, profile)!;

        var legacy = new LegacyUnitDetectionService(card.Detection);
        // CurrentUnit is set through reflection, so the legacy service offers this scan without a
        // unit being plugged in.
        typeof(LegacyUnitDetectionService).GetProperty(nameof(legacy.CurrentUnit))!.SetValue(legacy, scan);
        var menu = Get<MenuBuilderViewModel>();
        // While the playlist page is busy, the importer logs a deferral and opens no dialog until
        // IsBusy goes false.
        menu.IsBusy = true;
        main.Window.Activate();
        var importer = Make<LegacyImportCoordinator>(card.Detection, legacy);
        importer.Start();
        // A retry finds the playlist page busy and holds the offer back.
        var deferral = typeof(LegacyImportCoordinator).GetField("_loggedDeferral", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        await Until(() => (string?)deferral.GetValue(importer) == "Menu Builder is busy", "the offer to wait");
        Assert.Empty(main.Window.OwnedWindows.OfType<LegacyImportDialog>());
        menu.IsBusy = false;

        var dialog = await main.DialogAsync<LegacyImportDialog>();
        await Shown(dialog, "ImportButton");
        Assert.StartsWith("We found 4 sounds on your XWAVE, sorted into 2 categories.", Text(dialog, "QuestionText"));
        var result = await AnswerAsync(dialog, "ImportButton");
        card.Detection.Stop();

        // The four sounds go under a folder named after the old unit, and the playlist gains that
        // folder with its two categories and the uncategorised file last.
        Assert.StartsWith("Done. 4 sounds from your XWAVE are on your BELTELIX X360 under \"XWAVE\".", result);
        Assert.True(File.Exists(card.Sound("XWAVE/COYOTE/Coyote Pup.wav")));
        Assert.True(File.Exists(card.Sound("XWAVE/PREY/Rabbit Squeal.wav")));
        Assert.True(File.Exists(card.Sound("XWAVE/Crow Call.wav")));
        Assert.EndsWith("XWAVE\r\n\tCOYOTE\r\n\t\tCoyote Howl.wav\r\n\t\tCoyote Pup.wav\r\n\tPREY\r\n\t\tRabbit Squeal.wav\r\n\tCrow Call.wav\r\n",
            File.ReadAllText(card.Device.PlaylistPath));

        var plan = LegacyImportPlanner.Plan("XWAVE", scan.Files, scan.Categories, false, true);
        // The plan adds 4 sounds: with 96 already on a unit that holds 100 they fit exactly, while
        // 97 would make 101 and is refused.
        Assert.Null(LegacyImportPreflight.Check(plan, 96, 100, long.MaxValue, "XWAVE", "X360").BlockingMessage);
        Assert.Contains("more than the 100 sounds it can hold", LegacyImportPreflight.Check(plan, 97, 100, long.MaxValue, "XWAVE", "X360").BlockingMessage);
    }

    [AvaloniaFact]
    public void RemoteListCheck_ComparesTheRemotesSoundDbWithTheUnitsOrderedList()
    {
        using var card = new SampleCard();
        using var remote = new TempDir();
        // The remote's file is the unit's ordered list with one line changed from "Pup
        // Distress.wav,2" to "Pup Distrs.wav"; the check counts this as one damaged entry and the
        // report shows it as old -> new.
        var unitList = RemoteListCheck.FindUnitList(card.Device)!;
        var soundDb = remote.Write(RemoteListCheck.RemoteListFileName, File.ReadAllText(unitList).Replace("Pup Distress.wav,2", "Pup Distrs.wav"));

        var result = RemoteListCheck.CheckFiles(unitList, soundDb);

        Assert.Equal("The remote's list has differences: 1 damaged entry.", RemoteListCheck.Describe(result).Summary);
        Assert.Contains("Pup Distress.wav,2  ->  Pup Distrs.wav", RemoteListCheck.BuildReport(result, "1.0", DateTime.Now));
    }

    [AvaloniaFact]
    public async Task EachJob_RefusesWhileTheUnitIsGoneBusyOrInUse_AndNamesOrSortNotWithUnsavedEdits()
    {
        using var card = new SampleCard();
        using var main = new MainWindowStandIn();
        // This detection service is never started and sees no unit, so each job refuses with the
        // connect message.
        var gone = new DeviceDetectionService(Get<IPlaylistService>());
        var menu = Get<MenuBuilderViewModel>();
        Func<IDeviceDetectionService, Task>[] jobs =
        [
            d => Make<EraseUnitCoordinator>(d).RunAsync(), d => Make<TidyNamesCoordinator>(d).RunAsync(),
            d => Make<UnitFirmwareCoordinator>(d).RunAsync(), d => Make<AutoSortCoordinator>(d).RunAsync(),
        ];
        foreach (var job in jobs)
        {
            Assert.Equal("Connect your unit first.", await AlertMessageAsync(main, job(gone)));
            menu.IsBusy = true;
            Assert.Equal("Another operation is still in progress. Wait for it to finish, then try again.", await AlertMessageAsync(main, job(card.Detection)));
            menu.IsBusy = false;
            // The gate is held under the name "a test", and the refusal quotes that name; leaving
            // the block frees the gate.
            using (Get<IDeviceWorkGate>().TryAcquire("a test"))
            {
                Assert.Equal("Please wait for a test to finish, then try again.", await AlertMessageAsync(main, job(card.Detection)));
            }
        }

        // Unsaved edits block only the name clean-up and auto sort; the flag is reset in finally
        // because the view model is shared.
        menu.IsDirty = true;
        try
        {
            foreach (var job in new[] { jobs[1], jobs[3] })
                Assert.StartsWith("You have unsaved changes in Current Playlist.", await AlertMessageAsync(main, job(card.Detection)));
        }
        finally
        {
            menu.IsDirty = false;
        }
        // None of the refused jobs touched the card.
        Assert.True(Directory.Exists(card.Sound("Coyote/Howls")));
    }
}
