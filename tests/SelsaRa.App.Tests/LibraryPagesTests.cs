/*
 * Runs the Library, Categories and Fox Data view models from the app's service container against a
 * temporary sample card. Tests first alter sound files on the card: one is damaged, one is
 * truncated, one is copied under a new name, one is replaced by a broken link, and one is
 * rewritten in an unplayable format. They then run a command and read its status text, dialog
 * message, clipboard report or integrity report. Commands that open a dialog are started without
 * awaiting. The test answers the dialog and only then awaits the command.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using SelsaRa.App.Services;
using SelsaRa.App.ViewModels;
using SelsaRa.App.Views;
using static SelsaRa.App.Tests.TestApp;

namespace SelsaRa.App.Tests;

/// <summary>The Library, Categories and Fox Data pages over a temporary card and the stand-in server.</summary>
public sealed class LibraryPagesTests(StandInServer server)
{
    /// <summary>
    /// Each call builds a fresh view model over the card's own detection service, so no state
    /// carries over between tests.
    /// </summary>
    private static LibraryViewModel Library(SampleCard card) => new(card.Detection, Get<ISoundChecksumCatalogService>(),
        Get<ISoundIntegrityService>(), Get<IAudioConversionService>(), Get<IDiagnosticsService>(), Get<IInputDialogService>(), Get<IDeviceWorkGate>());

    /// <summary>Changes one byte of the audio: same name and size, other content.</summary>
    private static void Damage(string path)
    {
        // The file must be longer than 1000 bytes, or the indexing below throws.
        var bytes = File.ReadAllBytes(path);
        // XOR with a nonzero mask always changes the byte, and the length stays the same.
        bytes[1000] ^= 0x55;
        File.WriteAllBytes(path, bytes);
    }

    [AvaloniaFact]
    public async Task ScanForProblems_ReportsADamagedSoundAndOneNotInTheCatalog_AndCopiesTheReport()
    {
        // Fails here if the server fixture has no origin, rather than later inside the scan.
        Assert.NotNull(server.Origin);
        using var card = new SampleCard();
        Damage(card.Sound("Coyote/Howls/Lone Howl.wav"));
        // The copy has catalogued audio under a name the catalog doesn't list, so it is reported
        // as not in the list.
        File.Copy(card.Sound("Prey/Rabbit/Cottontail Distress.wav"), card.Sound("Prey/Rabbit/My Own Call.wav"));
        using var main = new MainWindowStandIn();
        var library = Library(card);

        // The command waits on the result dialog, so it is only awaited after the dialog is
        // confirmed.
        var scan = library.ScanForProblemsCommand.ExecuteAsync(null);
        var dialog = await main.DialogAsync<ConfirmDialog>();
        // The scan has already finished by the time its result dialog is shown.
        Assert.False(library.IsScanningForProblems);
        var message = dialog.FindControl<TextBlock>("MessageText")!.Text!;
        // The card's five sounds lose one to the damage, which leaves 4 matches. The copied file
        // isn't counted here.
        Assert.StartsWith("4 sound files match BELTELIX checksums.", message);
        Assert.Contains("Some sounds were not evaluated as they may not be BELTELIX sound files.", message);
        Assert.Contains("Some files may be damaged, incomplete or couldn't be read: Lone Howl.wav", message);
        Click(dialog, "ConfirmButton");
        await scan;

        // Confirming the dialog is what puts the full report on the clipboard.
        var report = await main.ClipboardTextAsync();
        Assert.Contains("1 may be damaged (same name and size as BELTELIX's file, but the audio is different)", report);
        Assert.Contains("1 aren't in BELTELIX's list", report);
    }

    [AvaloniaFact]
    public async Task IncompatibleFiles_AreFoundAndConverted_AndDetectionIsTold()
    {
        using var card = new SampleCard();
        var library = Library(card);
        var told = false;
        // The flag shows whether FilesConverted was raised by the conversion.
        card.Detection.FilesConverted += (_, _) => told = true;
        await library.CheckIncompatibleFilesCommand.ExecuteAsync(null);
        // An untouched sample card has nothing to convert, so the convert command stays disabled.
        Assert.Equal("Every sound file on your unit plays as it is.", library.IncompatibleFilesStatusText);
        Assert.False(library.ConvertIncompatibleFilesCommand.CanExecute(null));

        var wide = card.Sound("Coyote/Howls/Wide Howl.wav");
        // At 96 kHz, 9,600 frames make 0.1 s of audio.
        File.WriteAllBytes(wide, FloatStereoWav(96_000, 9_600));
        await library.CheckIncompatibleFilesCommand.ExecuteAsync(null);
        Assert.Equal([wide], library.IncompatibleFiles);
        Assert.Equal("1 file(s) on your unit need converting before it can play them.", library.IncompatibleFilesStatusText);

        await library.ConvertIncompatibleFilesCommand.ExecuteAsync(null);
        Assert.Equal("Converted 1 file(s).", library.IncompatibleFilesStatusText);
        Assert.True(told);
        Assert.Empty(library.IncompatibleFiles);
        // The device's own scan agrees that nothing is left to convert.
        Assert.Empty(card.Device.ScanIncompatibleFiles());
    }

    /// <summary>A 32-bit float stereo WAV: a format the unit can't play.</summary>
    private static byte[] FloatStereoWav(int rate, int frames)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after this field. The 36 bytes are "WAVE", the fmt chunk
        // with its 16-byte body, and the data header. The data takes frames × 2 channels × 4
        // bytes. BinaryWriter writes each int little-endian, as WAV requires.
        w.Write(36 + frames * 8);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16);
        // Format tag 3 is IEEE float in the WAV standard.
        w.Write((short)3);
        w.Write((short)2);
        w.Write(rate);
        // The byte rate is rate × block align: 96,000 × 8 = 768,000.
        w.Write(rate * 8);
        // The block align is 8: two channels of 4-byte samples per frame.
        w.Write((short)8);
        w.Write((short)32);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(frames * 8);
        for (var i = 0; i < frames; i++)
        {
            // A 440 Hz sine at half amplitude. The right channel carries its negation.
            var sample = (float)(0.5 * Math.Sin(2 * Math.PI * 440 * i / rate));
            w.Write(sample);
            w.Write(-sample);
        }

        // Flushing pushes any buffered bytes into the stream before it is copied out.
        w.Flush();
        return stream.ToArray();
    }

    [AvaloniaFact]
    public async Task Categories_ShowTheCardsFoldersWithTheirSoundCounts_ReReadOnEachRefresh()
    {
        using var card = new SampleCard();
        var categories = new CategoriesViewModel(card.Detection);
        // Renders a folder as "Name count: sub count, …" so the whole tree can be compared as
        // strings.
        string Describe(CategoryFolderItem c) => $"{c.Name} {c.SoundCount}: " + string.Join(", ", c.SubCategories.Select(s => $"{s.Name} {s.SoundCount}"));

        await categories.RefreshDeviceTreeCommand.ExecuteAsync(null);
        Assert.Equal(["Coyote 3: Barks 1, Howls 2", "Prey 2: Birds 1, Rabbit 1"], categories.Categories.Select(Describe));
        Assert.Equal("2 categories, 5 sounds.", categories.StatusText);

        Directory.CreateDirectory(card.Sound("Fox/Pups"));
        File.Copy(card.Sound("Coyote/Howls/Lone Howl.wav"), card.Sound("Fox/Pups/Kit Whine.wav"));
        await categories.RefreshDeviceTreeCommand.ExecuteAsync(null);
        // Fox lands at index 1, between Coyote and Prey, so the folders are ordered by name.
        Assert.Equal("Fox 1: Pups 1", Describe(categories.Categories[1]));
        // Re-reading the card does not count as an unsaved edit.
        Assert.False(categories.IsDirty);
    }

    [AvaloniaFact]
    public void FoxData_IsShownAsAPlaceholderPage()
    {
        // The view model is hosted as content, so the app's data templates choose the view shown
        // for it.
        var window = new Window { Content = new ContentControl { Content = Get<FoxDataViewModel>() } };
        window.Show();
        Assert.Single(window.GetVisualDescendants().OfType<PlaceholderView>());
        window.Close();
    }

    [AvaloniaFact]
    public async Task IntegrityCheck_SortsEachSoundByHowItComparesWithTheCatalog()
    {
        using var card = new SampleCard();
        // Cottontail Distress.wav stays as it is: verified.
        File.AppendAllText(card.Sound("Coyote/Howls/Lone Howl.wav"), "LIST\u0004\0\0\0INFO");
        Damage(card.Sound("Coyote/Howls/Pup Distress.wav"));
        var woodpecker = card.Sound("Prey/Birds/Woodpecker.xfp");
        // Keeps only the first 20,000 bytes, so the size no longer matches the catalog.
        File.WriteAllBytes(woodpecker, File.ReadAllBytes(woodpecker)[..20_000]);
        File.Delete(card.Sound("Coyote/Barks/Challenge Bark.xfp"));
        // A link to a file that doesn't exist keeps the name but can't be read.
        File.CreateSymbolicLink(card.Sound("Coyote/Barks/Challenge Bark.xfp"), card.Sound("gone.xfp"));
        File.Copy(card.Sound("Prey/Rabbit/Cottontail Distress.wav"), card.Sound("Prey/Rabbit/My Own Call.wav"));

        var catalog = await Get<ISoundChecksumCatalogService>().FetchAsync();
        var report = await Get<ISoundIntegrityService>().CheckAsync(card.Device, catalog, null, CancellationToken.None);

        // 6 files are the card's five plus the copy. Only Cottontail Distress is untouched, so 1
        // is verified. The copy is the 1 not in the catalog.
        Assert.Equal((6, 1, 1), (report.FilesOnUnit, report.Verified, report.NotInCatalog));
        Assert.Equal(["Coyote/Howls/Lone Howl.wav"], report.SameAudio.Select(i => i.RelativePath));
        Assert.Equal(["Coyote/Howls/Pup Distress.wav"], report.PossiblyDamaged.Select(i => i.RelativePath));
        Assert.Equal(["Prey/Birds/Woodpecker.xfp"], report.SizeDiffers.Select(i => i.RelativePath));
        Assert.Equal(["Coyote/Barks/Challenge Bark.xfp"], report.Unreadable.Select(i => i.RelativePath));
        Assert.Empty(report.HeadsUp);
        Assert.False(report.WasCancelled);
    }
}
