/*
 * Drives MenuBuilderViewModel, the Current Playlist page, with the program's real services over a
 * PlaylistCard: a temporary card with four WAVs and a Latin-1 PlayList.txt. Source sounds are made
 * by MakeSource in subfolders of the default source folder and deleted by Dispose after each test.
 * Jobs that ask a question run through PlaylistDialogs.Answer, which shows an owner window, waits
 * for the dialog, answers it through its controls and waits for the job. Edits only mark the view
 * model dirty; PlayList.txt on the card changes only through Save or auto-save, which the tests
 * await through PendingAutoSaveTask before reading the file.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.VisualTree;
using Avalonia.Threading;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.ViewModels;
using SelsaRa.App.Views;
using Microsoft.Extensions.DependencyInjection;

namespace SelsaRa.App.Tests;

/// <summary>The Current Playlist page's jobs, through MenuBuilderViewModel with the real services over a temporary card.</summary>
public class CurrentPlaylistTests : IDisposable
{
    /// <summary>
    /// The test at the top asserts that the view model's default source folder is this very path,
    /// so sources made here show without any browsing.
    /// </summary>
    private static readonly string SourceRoot = Path.Combine(TestApp.Home, "Documents", "BELTELIX", "Sounds");
    /// <summary>
    /// Every folder MakeSource creates, so Dispose can remove it even when a test fails.
    /// </summary>
    private readonly List<string> _sources = [];

    /// <summary>
    /// Folders that no longer exist are skipped so Directory.Delete doesn't throw; the delete is
    /// recursive and takes nested files with it.
    /// </summary>
    public void Dispose() => _sources.Where(Directory.Exists).ToList().ForEach(folder => Directory.Delete(folder, true));

    /// <summary>Fresh sounds in a subfolder of the default source folder (deleted after the test).</summary>
    private string MakeSource(string name, params string[] files)
    {
        // The subfolder of the default source folder named by the test, for example
        // Documents/BELTELIX/Sounds/Listing.
        var folder = Path.Combine(SourceRoot, name);
        _sources.Add(folder);
        Directory.CreateDirectory(folder);
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            // A name starting with "wide" gets a 32-bit stereo 48 kHz WAV, which the unit can't
            // play; any other gets the default 16-bit mono 22.05 kHz one. Parent folders in the
            // relative name, such as Deer in "Deer/Grunt.xfp", are created first.
            File.WriteAllBytes(Path.Combine(folder, file), file.StartsWith("wide") ? PlaylistCard.Wav(2, 32, 48000) : PlaylistCard.Wav());
        }
        return folder;
    }

    /// <summary>
    /// Opens the folder just as a click on its row would, by handing the command a folder
    /// SoundFileItem.
    /// </summary>
    private static void Open(MenuBuilderViewModel vm, string folder) =>
        vm.OpenSourceFolderCommand.Execute(new SoundFileItem { FileName = Path.GetFileName(folder), FullPath = folder, IsFolder = true });

    [AvaloniaFact]
    public void The_default_source_folder_lists_its_folders_and_sound_files()
    {
        Assert.NotNull(App.Services);
        // notes.txt is not a sound, and Deer holds only an .xfp.
        MakeSource("Listing", "Elk Bugle.wav", "notes.txt", "Deer/Grunt.xfp");
        using var card = new PlaylistCard();

        Assert.Equal(SourceRoot, card.Vm.SourceFolderPath);
        Open(card.Vm, Path.Combine(SourceRoot, "Listing"));
        // The ".." row comes first, then folders, then sounds; notes.txt is not listed.
        Assert.Equal(new[] { "..", "Deer", "Elk Bugle.wav" }, card.Vm.SourceFiles.Select(f => f.FileName));
        Assert.True(card.Vm.SourceFiles.Single(f => f.FileName == "Deer").IsFolder);
    }

    [AvaloniaFact]
    public async Task Open_subfolders_search_and_select_sources()
    {
        var folder = MakeSource("Browse", "Fox Squall.wav", "Calls/Fox Bark.wav", "Calls/Owl Hoot.wav");
        using var card = new PlaylistCard();
        Open(card.Vm, folder);
        Open(card.Vm, card.Vm.SourceFiles.Single(f => f.FileName == "Calls").FullPath);
        Assert.Equal(new[] { "..", "Fox Bark.wav", "Owl Hoot.wav" }, card.Vm.SourceFiles.Select(f => f.FileName));
        // SourceFiles[0] is the ".." row, so opening it goes back up to the parent folder.
        Open(card.Vm, card.Vm.SourceFiles[0].FullPath);
        Assert.Equal(folder, card.Vm.CurrentSourcePath);

        card.Vm.SourceSearchText = "fox";
        // The search ignores case and also looks in subfolders: Fox Bark.wav from Calls and Fox
        // Squall.wav from the folder itself, by name, with no ".." row.
        Assert.Equal(new[] { "Fox Bark.wav", "Fox Squall.wav" }, card.Vm.SourceFiles.Select(f => f.FileName));

        // The ".." row is never part of the selection that Add and Delete work on.
        card.Vm.SourceSearchText = "";
        // The selection includes the ".." row; the add must still copy only the real sounds into
        // Prey.
        card.Vm.SetSelectedSourceFiles(card.Vm.SourceFiles.ToList());
        card.Vm.SelectPlaylistNodeCommand.Execute(card.Node("Prey"));
        await card.Vm.AddToPlaylistCommand.ExecuteAsync(null);
        Assert.True(File.Exists(card.Sounds("Prey/Fox Squall.wav")));
    }

    [AvaloniaFact]
    public async Task Listen_to_a_source_a_unit_and_a_playlist_sound()
    {
        var folder = MakeSource("Listen", "Crow.wav");
        using var card = new PlaylistCard();
        Open(card.Vm, folder);
        var source = card.Vm.SourceFiles.Single(f => f.IsFile);

        card.Vm.ToggleSourceFilePlaybackCommand.Execute(source);
        // Playback starts asynchronously, so the row shows it only after a while.
        await TestApp.Until(() => source.IsPlaying);
        card.Vm.ToggleSourceFilePlaybackCommand.Execute(source);
        // A second toggle on the same row stops playback at once.
        Assert.False(source.IsPlaying);

        // On the unit's tree, Prey's only child is Cottontail.wav.
        var unitFile = card.Vm.DeviceTree.Single(n => n.Name == "Prey").Children.Single();
        card.Vm.ToggleDeviceFilePlaybackCommand.Execute(unitFile);
        await TestApp.Until(() => unitFile.IsPlaying);
        // The sound plays to its end (0.2 s), then the row stops showing it.
        await TestApp.Until(() => !unitFile.IsPlaying && !card.Vm.IsPlayingSound);

        card.Vm.SelectPlaylistNodeCommand.Execute(card.Node("Coyote/Howls/Lone Howl.wav"));
        await card.Vm.PlaySelectedPlaylistNodeCommand.ExecuteAsync(null);
        Assert.True(card.Vm.IsPlayingSound);
        Assert.False(card.Vm.HasPlaylistError);
        card.Vm.StopPlayback();

        // A file that isn't audio gives an error line instead.
        File.WriteAllText(card.Sounds("Prey/Cottontail.wav"), "not audio");
        card.Vm.ToggleDeviceFilePlaybackCommand.Execute(unitFile);
        await TestApp.Until(() => card.Vm.HasPlaylistError);
        // The row does not stay marked as playing after the failure.
        Assert.False(unitFile.IsPlaying);
    }

    [AvaloniaFact]
    public async Task Convert_a_source_file_the_unit_cannot_play()
    {
        var folder = MakeSource("Convert", "wide Howl.wav");
        using var card = new PlaylistCard();
        Open(card.Vm, folder);
        var item = card.Vm.SourceFiles.Single(f => f.IsFile);
        // A 32-bit stereo file is flagged as needing conversion.
        Assert.True(item.NeedsConversion);

        await card.Vm.ConvertSourceFileCommand.ExecuteAsync(item);

        Assert.False(card.Vm.HasSourceFolderError, card.Vm.SourceFolderError);
        Assert.False(card.Vm.SourceFiles.Single(f => f.IsFile).NeedsConversion);
        // Bytes 22 and 23 of a WAV header hold the channel count; 1 means the file was rewritten
        // as mono in place in the source folder.
        Assert.Equal(1, BitConverter.ToInt16(File.ReadAllBytes(Path.Combine(folder, "wide Howl.wav")), 22));
        Assert.StartsWith("Converted", card.Vm.InsertSuccessMessage);
    }

    [AvaloniaFact]
    public async Task Delete_selected_source_files_and_folders()
    {
        var folder = MakeSource("Delete", "Keep.wav", "Drop.wav", "Old/Gone.wav");
        using var card = new PlaylistCard();
        Open(card.Vm, folder);
        // Drop.wav and the folder Old are picked; the folder goes with Gone.wav inside it.
        card.Vm.SetSelectedSourceFiles(card.Vm.SourceFiles.Where(f => f.FileName is "Drop.wav" or "Old").ToList());

        await PlaylistDialogs.Answer(() => card.Vm.DeleteSelectedSourceItemsCommand.ExecuteAsync(null), PlaylistDialogs.Confirm);

        // Only Keep.wav remains on disk, and the list shows it under the ".." row.
        Assert.Equal(new[] { "Keep.wav" }, Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName));
        Assert.Equal(new[] { "..", "Keep.wav" }, card.Vm.SourceFiles.Select(f => f.FileName));
    }

    [AvaloniaFact]
    public async Task Add_button_copies_selected_sources_and_checked_unit_files()
    {
        var folder = MakeSource("Add", "Snow Goose.wav", "wide Gobble.wav");
        using var card = new PlaylistCard();
        Open(card.Vm, folder);
        // Only the two sound rows, without the ".." row.
        card.Vm.SetSelectedSourceFiles(card.Vm.SourceFiles.Where(f => f.IsFile).ToList());
        // The selected sound is the insertion point: new sounds go right after it, in its
        // category.
        card.Vm.SelectPlaylistNodeCommand.Execute(card.Node("Coyote/Howls/Lone Howl.wav"));

        await card.Vm.AddToPlaylistCommand.ExecuteAsync(null);

        // Inserted after the selected sound, copied into its folder, the wide one converted to mono.
        Assert.Equal(new[] { "Lone Howl.wav", "Snow Goose.wav", "wide Gobble.wav", "Pup Distress.wav" },
            card.Node("Coyote/Howls").Children.Select(n => n.Name));
        Assert.True(File.Exists(card.Sounds("Coyote/Howls/Snow Goose.wav")));
        // The wide source is converted to mono on the card's copy, channel count 1 at offset 22.
        Assert.Equal(1, BitConverter.ToInt16(File.ReadAllBytes(card.Sounds("Coyote/Howls/wide Gobble.wav")), 22));
        // The source file stays in place under its own name.
        Assert.True(File.Exists(Path.Combine(folder, "wide Gobble.wav")));
        // Adding changes the playlist in memory only; nothing is saved yet.
        Assert.True(card.Vm.IsDirty);

        // A unit file ticked in the unit's tree joins the playlist without a copy.
        card.Vm.IsShowingDeviceTreePanel = true;
        var unitFile = card.Vm.DeviceTree.Single(n => n.Name == "Coyote").Children.Single(n => n.Name == "Howls").Children.Single(n => n.Name == "Snow Goose.wav");
        card.Vm.ToggleDeviceFileCheckedCommand.Execute(unitFile);
        // Exactly the one ticked file is counted.
        Assert.Equal(1, card.Vm.CheckedFileCount);
        card.Vm.SelectPlaylistNodeCommand.Execute(card.Node("Prey"));
        // With the category Prey selected, the ticked file is appended to it, pointing at the file
        // already on the card.
        await card.Vm.AddToPlaylistCommand.ExecuteAsync(null);
        Assert.Contains(card.Node("Prey").Children, n => n.Name == "Snow Goose.wav");
    }

    [AvaloniaFact]
    public async Task Drop_folders_and_zips_from_outside()
    {
        // Mallard.wav is made in a side folder, which the next line zips into Ducks.zip next to
        // Hogs.
        var folder = MakeSource("Drop", "Hogs/Grunt.wav", "Hogs/Night/Squeal.wav", "Ducks.zip.src/Mallard.wav");
        var zip = Path.Combine(folder, "Ducks.zip");
        ZipFile.CreateFromDirectory(Path.Combine(folder, "Ducks.zip.src"), zip);
        using var card = new PlaylistCard();
        // Temporary folders for dropped zips are counted before the drop, so the test can check
        // none is left behind.
        var tempFolders = Directory.GetDirectories(Path.GetTempPath(), "BeltelixMenuBuilderDrop_*").Length;

        // A null target drops at the top level; the work runs in the background, so the test waits
        // until IsWorkBlocked clears and the zip's sound shows.
        card.Vm.HandleExternalDrop(null, [Path.Combine(folder, "Hogs"), zip]);
        await TestApp.Until(() => !card.Vm.IsWorkBlocked && card.Vm.PlaylistTree.Any(n => n.Name == "Mallard.wav"));

        Assert.True(File.Exists(card.Sounds("Hogs/Grunt.wav")));
        Assert.True(File.Exists(card.Sounds("Hogs/Night/Squeal.wav")));
        // The zip's contents land straight in Sounds, not in a folder named after the zip.
        Assert.True(File.Exists(card.Sounds("Mallard.wav")));
        // The dropped folder keeps its structure: its sound first, then its subfolder.
        Assert.Equal(new[] { "Grunt.wav", "Night" }, card.Node("Hogs").Children.Select(n => n.Name));
        Assert.Equal("Squeal.wav", card.Node("Hogs/Night").Children.Single().Name);
        Assert.Contains(card.Vm.PlaylistTree, n => n.Name == "Mallard.wav");
        Assert.Equal(tempFolders, Directory.GetDirectories(Path.GetTempPath(), "BeltelixMenuBuilderDrop_*").Length);

        // An in-app drag of a source file onto a category row.
        card.Vm.HandleInAppFileDrop(card.Node("Prey"), [Path.Combine(folder, "Hogs", "Grunt.wav")], false);
        await TestApp.Until(() => card.Node("Prey").Children.Any(n => n.Name == "Grunt.wav"));
        Assert.True(File.Exists(card.Sounds("Prey/Grunt.wav")));
    }

    [AvaloniaFact]
    public void Select_and_rearrange_within_a_category()
    {
        using var card = new PlaylistCard();
        var howls = card.Node("Coyote/Howls");
        var lone = card.Node("Coyote/Howls/Lone Howl.wav");
        var pup = card.Node("Coyote/Howls/Pup Distress.wav");

        card.Vm.SelectPlaylistNodeCommand.Execute(pup);
        // Pup was selected first and Lone is added with a Ctrl-click, but GetSelectedSoundsInOrder
        // returns them in list order.
        card.Vm.ToggleSoundInSelection(lone);
        Assert.True(card.Vm.HasMultiSelection);
        Assert.Equal(new[] { lone, pup }, card.Vm.GetSelectedSoundsInOrder());

        // Dropped on its own category: the selection goes to the category's end, in list order.
        Assert.True(card.Vm.CanMovePlaylistNodes([pup], howls));
        // Dropping Pup on Lone puts Pup before Lone.
        card.Vm.MovePlaylistNode(pup, lone);
        Assert.Equal(new[] { pup, lone }, howls.Children);
        Assert.True(card.Vm.IsDirty);

        // Never across categories.
        Assert.False(card.Vm.CanMovePlaylistNode(pup, card.Node("Coyote/Barks")));
        Assert.False(card.Vm.CanMovePlaylistNode(pup, card.Node("Prey/Cottontail.wav")));
        // The refused move leaves Pup and the order in Howls as they were.
        card.Vm.MovePlaylistNode(pup, card.Node("Coyote/Barks"));
        Assert.Same(howls, pup.Parent);
        Assert.Equal(new[] { pup, lone }, howls.Children);

        // Top-level categories reorder on the blank area.
        card.Vm.MovePlaylistNode(card.Node("Coyote"), null);
        Assert.Equal(new[] { "Prey", "Coyote" }, card.Vm.PlaylistTree.Select(n => n.Name));
    }

    [AvaloniaFact]
    public async Task New_category_is_created_on_the_card_and_in_the_playlist()
    {
        using var card = new PlaylistCard();
        card.Vm.SelectPlaylistNodeCommand.Execute(card.Node("Prey/Cottontail.wav"));

        // A sound in Prey is selected, so the new category goes into Prey and is appended after
        // Cottontail.wav.
        await PlaylistDialogs.Answer(() => card.Vm.AddFolderCommand.ExecuteAsync(null), PlaylistDialogs.Type("Hares"));
        // Creating a category saves through auto-save, which is awaited before the playlist file
        // is read.
        await card.Vm.PendingAutoSaveTask;

        Assert.True(Directory.Exists(card.Sounds("Prey/Hares")));
        Assert.True(card.Node("Prey/Hares").IsDirectory);
        Assert.Contains("Prey\r\n\tCottontail.wav\r\n\tHares\r\n", card.PlaylistText);
    }

    [AvaloniaFact]
    public async Task Rename_a_sound_keeps_its_extension_on_the_card_and_in_the_playlist()
    {
        using var card = new PlaylistCard();
        card.Vm.SelectPlaylistNodeCommand.Execute(card.Node("Coyote/Howls/Pup Distress.wav"));

        // Only the base name is typed; the file keeps its .wav extension.
        await PlaylistDialogs.Answer(() => card.Vm.RenameSelectedCommand.ExecuteAsync(null), PlaylistDialogs.Type("Pup Cry"));
        await card.Vm.PendingAutoSaveTask;

        Assert.True(File.Exists(card.Sounds("Coyote/Howls/Pup Cry.wav")));
        Assert.False(File.Exists(card.Sounds("Coyote/Howls/Pup Distress.wav")));
        Assert.Equal(new[] { "Lone Howl.wav", "Pup Cry.wav" }, card.Node("Coyote/Howls").Children.Select(n => n.Name));
        Assert.Contains("\t\tPup Cry.wav\r\n", card.PlaylistText);
    }

    [AvaloniaFact]
    public async Task Remove_from_the_playlist_only_keeps_the_file()
    {
        using var card = new PlaylistCard();
        card.Vm.SelectPlaylistNodeCommand.Execute(card.Node("Prey/Cottontail.wav"));

        // Choosing "Remove from playlist only" leaves the file on the card.
        await PlaylistDialogs.Answer(() => card.Vm.RemoveSelectedCommand.ExecuteAsync(null), PlaylistDialogs.Choose("Remove from playlist only"));

        Assert.Empty(card.Node("Prey").Children);
        Assert.True(File.Exists(card.Sounds("Prey/Cottontail.wav")));
        // The removal changes only the in-memory playlist, which is unsaved.
        Assert.True(card.Vm.IsDirty);
    }

    [AvaloniaFact]
    public async Task Delete_from_the_unit_removes_the_files_and_rewrites_the_playlist()
    {
        using var card = new PlaylistCard();
        card.Vm.SelectPlaylistNodeCommand.Execute(card.Node("Coyote/Howls/Lone Howl.wav"));
        // A shift-range from Lone Howl to Pup Distress selects both sounds in Howls.
        card.Vm.ExtendSoundSelectionTo(card.Node("Coyote/Howls/Pup Distress.wav"));

        await PlaylistDialogs.Answer(() => card.Vm.RemoveSelectedCommand.ExecuteAsync(null), PlaylistDialogs.Choose("Delete from unit"));
        await card.Vm.PendingAutoSaveTask;

        Assert.Empty(Directory.EnumerateFiles(card.Sounds("Coyote/Howls")));
        Assert.Empty(card.Node("Coyote/Howls").Children);
        // The emptied Howls category stays in the playlist as a line with no entries under it.
        Assert.Equal("Coyote\r\n\tHowls\r\n\tBarks\r\n\t\tChallenge Bark.wav\r\nPrey\r\n\tCottontail.wav\r\n", card.PlaylistText);
        // Four sounds less the two deleted.
        Assert.Equal(2, card.Vm.FilesUsed);
    }

    [AvaloniaFact]
    public async Task Auto_build_mirrors_the_units_folders()
    {
        // The playlist names only Prey, while the card also has the Coyote folders and an empty
        // Elk folder made next.
        using var card = new PlaylistCard("Prey\r\n");
        Directory.CreateDirectory(card.Sounds("Elk"));

        await PlaylistDialogs.Answer(() => card.Vm.AutoBuildCommand.ExecuteAsync(null), PlaylistDialogs.Confirm);

        // Auto build takes the card's folders by name, empty Elk included.
        Assert.Equal(new[] { "Coyote", "Elk", "Prey" }, card.Vm.PlaylistTree.Select(n => n.Name));
        Assert.Equal(new[] { "Barks", "Howls" }, card.Node("Coyote").Children.Select(n => n.Name));
        Assert.Equal(new[] { "Lone Howl.wav", "Pup Distress.wav" }, card.Node("Coyote/Howls").Children.Select(n => n.Name));
        Assert.True(card.Vm.IsDirty);
        // Auto build changes the playlist in memory only; the file still holds "Prey".
        Assert.Equal("Prey\r\n", card.PlaylistText);
    }

    [AvaloniaFact]
    public async Task Clear_empties_the_playlist_until_saved()
    {
        using var card = new PlaylistCard();

        await PlaylistDialogs.Answer(() => card.Vm.ClearCommand.ExecuteAsync(null), PlaylistDialogs.Confirm);

        Assert.True(card.Vm.HasNoPlaylist);
        Assert.True(card.Vm.IsDirty);
        // Clear leaves PlayList.txt as it was until a save.
        Assert.Equal(PlaylistCard.DefaultPlaylist, card.PlaylistText);
    }

    [AvaloniaFact]
    public void Expand_and_collapse_the_whole_playlist()
    {
        using var card = new PlaylistCard();
        var folders = new[] { card.Node("Coyote"), card.Node("Coyote/Howls"), card.Node("Coyote/Barks"), card.Node("Prey") };

        card.Vm.ExpandAllPlaylistNodesCommand.Execute(null);
        Assert.All(folders, f => Assert.True(f.IsExpanded));
        card.Vm.CollapseAllPlaylistNodesCommand.Execute(null);
        Assert.All(folders, f => Assert.False(f.IsExpanded));
        // After the collapse, a single folder's toggle opens only that folder.
        folders[3].ToggleExpandedCommand.Execute(null);
        Assert.True(folders[3].IsExpanded);
    }

    [AvaloniaFact]
    public async Task Save_writes_PlayList_txt_as_latin1_tab_indented_and_reads_it_back()
    {
        // An empty playlist plus a folder and file with accented names, so auto-build fills the
        // playlist and the save must handle Latin-1 letters.
        using var card = new PlaylistCard("", "Bécasse/Aigü.wav");
        await PlaylistDialogs.Answer(() => card.Vm.AutoBuildCommand.ExecuteAsync(null), PlaylistDialogs.Confirm);

        await card.Vm.SaveCommand.ExecuteAsync(null);

        Assert.False(card.Vm.HasPlaylistError, card.Vm.PlaylistError);
        Assert.False(card.Vm.IsDirty);
        // The save is done, but the unit has not been synced to it yet.
        Assert.True(card.Vm.HasUnsyncedSave);
        Assert.StartsWith("Saved.", card.Vm.PostSaveSyncMessage);
        var bytes = File.ReadAllBytes(card.Sounds("PlayList.txt"));
        // In Latin-1, é and ü take one byte each; lines end in CRLF, and each level is indented by
        // one more tab.
        Assert.Equal(Encoding.Latin1.GetBytes("B\u00e9casse\r\n\tAig\u00fc.wav\r\nCoyote\r\n\tBarks\r\n\t\tChallenge Bark.wav\r\n\tHowls\r\n\t\tLone Howl.wav\r\n\t\tPup Distress.wav\r\nPrey\r\n\tCottontail.wav\r\n"), bytes);

        // Read back by the program as the same tree, nothing unresolved.
        var loaded = App.Services!.GetRequiredService<IPlaylistService>().Load(card.Device);
        Assert.Equal("Aigü.wav", loaded.RootNodes[0].Children[0].Name);
        Assert.False(loaded.RootNodes[0].Children[0].IsUnresolved);

        await card.Vm.SaveCommand.ExecuteAsync(null);
        // A second save with no change reports that nothing needed saving.
        Assert.StartsWith("Already saved", card.Vm.PostSaveSyncMessage);
    }

    [AvaloniaFact]
    public async Task Auto_save_writes_after_edits_and_waits_while_paused()
    {
        using var card = new PlaylistCard();
        // While auto-save is paused, the move stays unsaved.
        card.Vm.PauseAutoSave();
        card.Vm.MovePlaylistNode(card.Node("Coyote"), null);
        Assert.True(card.Vm.IsDirty);

        card.Vm.ResumeAutoSave();
        // After resuming, auto-save runs by itself; the test waits for IsDirty to clear and then
        // for the pending task, so the file is complete.
        await TestApp.Until(() => !card.Vm.IsDirty);
        await card.Vm.PendingAutoSaveTask;
        // Coyote was moved to the end, so Prey now comes first.
        Assert.StartsWith("Prey\r\n\tCottontail.wav\r\nCoyote\r\n", card.PlaylistText);
        Assert.StartsWith("✓ Auto-saved workspace", card.Vm.AutoSavedText);
    }

    [AvaloniaFact]
    public void The_units_tree_counts_and_free_space()
    {
        using var card = new PlaylistCard();

        Assert.True(card.Vm.IsDeviceConnected);
        Assert.Equal(new[] { "Coyote", "Prey" }, card.Vm.DeviceTree.Select(n => n.Name));
        Assert.Equal(new[] { "Barks", "Howls" }, card.Vm.DeviceTree[0].Children.Select(n => n.Name));
        // Four sounds in two top-level categories, Coyote and Prey, and two sub-categories, Howls
        // and Barks.
        Assert.Equal(4, card.Vm.FilesUsed);
        Assert.Equal(2, card.Vm.CategoriesUsed);
        Assert.Equal(2, card.Vm.CategoryCount);
        Assert.Equal(2, card.Vm.SubCategoryCount);
        Assert.EndsWith(" free", card.Vm.FreeSpaceText);
        // Some of the card's space is used and the rest is free, so the percentage lies above 0
        // and at most 100.
        Assert.InRange(card.Vm.FreeSpaceUsedPercent, 0.0001, 100);

        // A pressed folder row opens and closes.
        card.Vm.DeviceTree[0].ToggleExpandedCommand.Execute(null);
        Assert.True(card.Vm.DeviceTree[0].IsExpanded);

        // New files on the card show after a refresh; disconnecting clears it all.
        File.WriteAllBytes(card.Sounds("Prey/Hare.wav"), PlaylistCard.Wav());
        // A refresh rereads the card and counts the new Hare.wav.
        card.Vm.RefreshDeviceTreeCommand.Execute(null);
        Assert.Equal(5, card.Vm.FilesUsed);
        // The private disconnect handler is called by reflection with a null sender, as the
        // connect was in PlaylistCard; RunJobs flushes the UI work it posts.
        typeof(MenuBuilderViewModel).GetMethod("OnDeviceDisconnected", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(card.Vm, [null, EventArgs.Empty]);
        Dispatcher.UIThread.RunJobs();
        Assert.False(card.Vm.IsDeviceConnected);
        Assert.Empty(card.Vm.DeviceTree);
        Assert.True(card.Vm.HasNoPlaylist);
    }

    // ---- The rules the jobs rest on ----

    [AvaloniaFact]
    public async Task The_ProHunt_Imported_folder_is_locked()
    {
        // A "ProHunt Imported" section is added to the playlist, with its sound on the card.
        using var card = new PlaylistCard(PlaylistCard.DefaultPlaylist + "ProHunt Imported\r\n\tCalls\r\n\t\tScream.wav\r\n",
            "ProHunt Imported/Calls/Scream.wav");
        var calls = card.Node("ProHunt Imported/Calls");
        var scream = card.Node("ProHunt Imported/Calls/Scream.wav");
        // Entries under ProHunt Imported are protected; other categories are not.
        Assert.True(scream.IsProtected);
        Assert.False(card.Node("Prey").IsProtected);

        // No new category inside it, and no sound dropped onto it.
        card.Vm.SelectPlaylistNodeCommand.Execute(scream);
        // With a protected sound selected, adding a category fails with a message that the folder
        // is locked.
        await card.Vm.AddFolderCommand.ExecuteAsync(null);
        Assert.Contains("locked", card.Vm.PlaylistError);
        Assert.False(card.Vm.CanDropOnto(calls));
        // The drop is refused; the test waits for the background work to end before checking that
        // Calls still has one entry.
        card.Vm.HandleInAppFileDrop(calls, [card.Sounds("Prey/Cottontail.wav")], true);
        await TestApp.Until(() => !card.Vm.IsWorkBlocked);
        Assert.Single(calls.Children);

        // Its entries don't move, nothing moves into it, and it can't be renamed or removed while its sounds are on the unit.
        Assert.False(card.Vm.CanMovePlaylistNode(scream, calls));
        Assert.False(card.Vm.CanMovePlaylistNode(card.Node("Prey"), card.Node("ProHunt Imported")));
        // A move of several nodes is refused as a whole when any of them is protected.
        Assert.False(card.Vm.CanMovePlaylistNodes([card.Node("Prey"), card.Node("ProHunt Imported")], null));
        // Rename and remove only show a message, closed with its OK button, and change nothing.
        await PlaylistDialogs.Answer(() => card.Vm.RenameSelectedCommand.ExecuteAsync(null), d => TestApp.Click(d, "OkButton"));
        await PlaylistDialogs.Answer(() => card.Vm.RemoveSelectedCommand.ExecuteAsync(null), d => TestApp.Click(d, "OkButton"));
        Assert.True(File.Exists(card.Sounds("ProHunt Imported/Calls/Scream.wav")));
        Assert.Same(scream, card.Node("ProHunt Imported/Calls/Scream.wav"));
        // Nothing changed, so the playlist is not dirty.
        Assert.False(card.Vm.IsDirty);
    }

    [AvaloniaFact]
    public async Task Dropped_folders_may_nest_only_as_deep_as_the_playlist()
    {
        // Deep/A/B has three folder levels, Two/Sub has two, and One has one.
        var folder = MakeSource("Depth", "Deep/A/B/x.wav", "Two/Sub/y.wav", "One/z.wav");
        using var card = new PlaylistCard();

        // Three folder levels never fit.
        card.Vm.HandleExternalDrop(null, [Path.Combine(folder, "Deep")]);
        await TestApp.Until(() => !card.Vm.IsWorkBlocked && card.Vm.HasPlaylistError);
        Assert.Contains("more than one level deep", card.Vm.PlaylistError);
        Assert.False(Directory.Exists(card.Sounds("Deep")));

        // A folder with subfolders fits at the top level, but not inside a category; a plain folder fits there.
        card.Vm.HandleExternalDrop(card.Node("Prey"), [Path.Combine(folder, "Two"), Path.Combine(folder, "One")]);
        await TestApp.Until(() => !card.Vm.IsWorkBlocked && card.Node("Prey").Children.Any(n => n.Name == "One"));
        Assert.Contains("more nesting", card.Vm.PlaylistError);
        Assert.False(Directory.Exists(card.Sounds("Prey/Two")));
        Assert.True(File.Exists(card.Sounds("Prey/One/z.wav")));
    }

    [AvaloniaFact]
    public async Task Entries_missing_on_the_unit_block_saving()
    {
        // Ghost.wav is in the playlist but not on the card.
        const string playlist = "Prey\r\n\tCottontail.wav\r\n\tGhost.wav\r\n";
        using var card = new PlaylistCard(playlist);
        Assert.True(card.Node("Prey/Ghost.wav").IsUnresolved);
        Assert.True(card.Vm.HasUnresolvedFiles);

        // The move makes the playlist dirty, so the save really tries to write.
        card.Vm.MovePlaylistNode(card.Node("Prey/Ghost.wav"), card.Node("Prey/Cottontail.wav"));
        await card.Vm.SaveCommand.ExecuteAsync(null);

        // The save is refused with a count of the missing files, and the file keeps its old text.
        Assert.StartsWith("Can't save: 1 file", card.Vm.PlaylistError);
        Assert.Equal(playlist, card.PlaylistText);

        // Once it is removed (a plain confirm, as its file is gone) the save goes through.
        card.Vm.SelectPlaylistNodeCommand.Execute(card.Node("Prey/Ghost.wav"));
        await PlaylistDialogs.Answer(() => card.Vm.RemoveSelectedCommand.ExecuteAsync(null), PlaylistDialogs.Confirm);
        await card.Vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Prey\r\n\tCottontail.wav\r\n", card.PlaylistText);
    }

    [AvaloniaFact]
    public async Task The_unit_holds_at_most_its_file_limit()
    {
        var folder = MakeSource("Limit", "New.wav");
        // The default card has four sounds; max - 4 more in Bulk brings it to exactly the
        // profile's limit.
        var max = DeviceProfileCatalog.X360.CapacityLimits.MaxFiles;
        using var card = new PlaylistCard(PlaylistCard.DefaultPlaylist, Enumerable.Range(0, max - 4).Select(i => $"Bulk/{i}.wav").ToArray());
        Assert.False(card.Vm.HasPlaylistError);

        // At the limit a new sound isn't copied.
        card.Vm.HandleInAppFileDrop(card.Node("Prey"), [Path.Combine(folder, "New.wav")], false);
        await TestApp.Until(() => card.Vm.HasPlaylistError);
        Assert.Contains($"already holds {max:N0} sounds", card.Vm.PlaylistError);
        Assert.False(File.Exists(card.Sounds("Prey/New.wav")));

        // Above it, the page says so.
        File.WriteAllBytes(card.Sounds("Bulk/extra.wav"), []);
        card.Vm.RefreshDeviceTreeCommand.Execute(null);
        Assert.Contains($"more than the {max:N0}", card.Vm.PlaylistError);
    }

    [AvaloniaFact]
    public void Multi_selection_stays_within_one_category_and_skips_folders()
    {
        // Category A holds x, y, a subfolder Sub, z and w, in that order.
        using var card = new PlaylistCard("A\r\n\tx.wav\r\n\ty.wav\r\n\tSub\r\n\tz.wav\r\n\tw.wav\r\nPrey\r\n\tCottontail.wav\r\n");
        var (x, y, sub, z, w) = (card.Node("A/x.wav"), card.Node("A/y.wav"), card.Node("A/Sub"), card.Node("A/z.wav"), card.Node("A/w.wav"));

        // Shift-click spans the sounds between the last click and this one, leaving the folder out.
        card.Vm.SelectPlaylistNodeCommand.Execute(z);
        // The range from z back to x covers x, y and z in list order and skips Sub.
        card.Vm.ExtendSoundSelectionTo(x);
        Assert.Equal(new[] { x, y, z }, card.Vm.GetSelectedSoundsInOrder());
        Assert.False(sub.IsSelected);

        // Ctrl-click toggles one sound; in another category it starts a new selection.
        card.Vm.ToggleSoundInSelection(y);
        Assert.Equal(new[] { x, z }, card.Vm.GetSelectedSoundsInOrder());
        Assert.False(y.IsSelected);
        card.Vm.ToggleSoundInSelection(w);
        Assert.Equal(new[] { x, z, w }, card.Vm.GetSelectedSoundsInOrder());

        // The selection moves together, in list order, before the row it is dropped on.
        card.Vm.MovePlaylistNodes(card.Vm.GetSelectedSoundsInOrder().ToArray(), y);
        Assert.Equal(new[] { x, z, w, y, sub }, card.Node("A").Children);

        var rabbit = card.Node("Prey/Cottontail.wav");
        // A Ctrl-click in another category throws away the selection in A and starts a new one
        // with just this sound.
        card.Vm.ToggleSoundInSelection(rabbit);
        Assert.False(card.Vm.HasMultiSelection);
        Assert.Equal(new[] { rabbit }, card.Vm.GetSelectedSoundsInOrder());
        Assert.False(x.IsSelected);
        // A shift-range to a sound in another category is not a range: only y ends up selected.
        card.Vm.ExtendSoundSelectionTo(y);
        Assert.Equal(new[] { y }, card.Vm.GetSelectedSoundsInOrder());

        // A click on a category leaves no sounds selected.
        card.Vm.SelectPlaylistNodeCommand.Execute(sub);
        Assert.Empty(card.Vm.GetSelectedSoundsInOrder());
    }

    [AvaloniaFact]
    public void The_page_wires_clicks_on_rows_and_source_folders_to_the_view_model()
    {
        var folder = MakeSource("View", "Calls/Fox Bark.wav");
        using var card = new PlaylistCard();
        Open(card.Vm, folder);
        card.Vm.ExpandAllPlaylistNodesCommand.Execute(null);
        // The real MenuBuilderView, in a headless window large enough to show all rows.
        var window = new Window { Width = 1200, Height = 800, Content = new MenuBuilderView { DataContext = card.Vm } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The point 4,4 inside the first TextBlock showing the text, in window coordinates.
        Point At(string text) => window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == text)
            .TranslatePoint(new Point(4, 4), window)!.Value;
        // A press and release at the text, followed by the queued UI work, with any modifier keys
        // given.
        void Click(string text, RawInputModifiers modifiers = RawInputModifiers.None)
        {
            window.MouseDown(At(text), MouseButton.Left, modifiers);
            window.MouseUp(At(text), MouseButton.Left, modifiers);
            Dispatcher.UIThread.RunJobs();
        }

        Click("Lone Howl.wav");
        // The Control modifier makes this a Ctrl-click that adds to the selection.
        Click("Pup Distress.wav", RawInputModifiers.Control);
        Assert.Equal(new[] { "Lone Howl.wav", "Pup Distress.wav" }, card.Vm.GetSelectedSoundsInOrder().Select(n => n.Name));
        Click("Prey");
        Assert.True(card.Node("Prey").IsSelected);
        // Prey was expanded by ExpandAll above, so the click both selects and collapses it.
        Assert.False(card.Node("Prey").IsExpanded);
        Assert.Empty(card.Vm.GetSelectedSoundsInOrder());

        Click("Calls");
        // A click on a folder row in the source list opens that folder.
        Assert.Equal(Path.Combine(folder, "Calls"), card.Vm.CurrentSourcePath);

        // A sound dragged over a row highlights it; moving on to another row takes the highlight off.
        var drag = new DataTransfer();
        // The in-process format carries the source file paths as a string array.
        drag.Add(DataTransferItem.Create(DataFormat.CreateInProcessFormat<string[]>("beltelix-menu-builder-source-file-paths"), [Path.Combine(folder, "Calls", "Fox Bark.wav")]));
        // The row is the Border around the name; its Background brush is compared by reference.
        var row = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Lone Howl.wav").FindAncestorOfType<Border>()!;
        var plain = row.Background;
        window.DragDrop(At("Lone Howl.wav"), RawDragEventType.DragEnter, drag, DragDropEffects.Copy);
        window.DragDrop(At("Lone Howl.wav"), RawDragEventType.DragOver, drag, DragDropEffects.Copy);
        Assert.NotSame(plain, row.Background);
        window.DragDrop(At("Prey"), RawDragEventType.DragOver, drag, DragDropEffects.Copy);
        // Dragging over another row restores the first row's own brush.
        Assert.Same(plain, row.Background);
        window.DragDrop(At("Prey"), RawDragEventType.DragLeave, drag, DragDropEffects.Copy);

        // Once the rows are gone, the sounds no longer hold on to them.
        window.Close();
        Dispatcher.UIThread.RunJobs();
        // Reads the private PropertyChanged field of the toolkit's ObservableObject by reflection,
        // to check that no handler declared in a type nested in MenuBuilderView is still attached
        // to the sound after its row is gone.
        var handlers = (Delegate?)typeof(CommunityToolkit.Mvvm.ComponentModel.ObservableObject)
            .GetField("PropertyChanged", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(card.Node("Coyote/Howls/Lone Howl.wav"));
        Assert.DoesNotContain(handlers?.GetInvocationList() ?? [], d => d.Method.DeclaringType?.DeclaringType == typeof(MenuBuilderView));
    }
}
