/*
 * Drives the SolraNex editor view model from end to end over a fresh EditorCard in each test. A
 * test opens a script, runs a command, and answers any dialogs through their controls in the order
 * they appear. It then checks the editor's lines, the files on the card, or EditError. File
 * choosers return paths queued in Picks beforehand. Everything runs on the Avalonia headless
 * dispatcher, so RunJobs or Until is used wherever queued UI work must finish before an assert.
 * The later tests cover where new steps are placed, refusals, dirty tracking and how the preview
 * loops.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;
using static SelsaRa.App.Tests.EditorCard;

namespace SelsaRa.App.Tests;

/// <summary>The SolraNex editor's jobs through SolraNexEditorViewModel over a temporary card, then its rules.</summary>
public class SolraNexEditorTests
{
    /// <summary>
    /// A Choose sound step that puts the howl on channel S1. Tests pass it to Open so that later
    /// Play, Pitch, Volume and Fade steps on S1 have a sound to act on.
    /// </summary>
    private static readonly ScriptCommand PickHowl = ScriptCommand.SelectSound("S1", Howl);

    [AvaloniaFact]
    public void ListsRefreshesAndReloadsTheScriptsOnTheCard()
    {
        // EditorCard resolves the editor's services from App.Services and throws if the test app
        // hasn't built them.
        Assert.NotNull(App.Services);
        using var card = new EditorCard();
        // The names come back sorted. The fixture wrote only these two scripts.
        Assert.Equal(["Howl.ph", "Quiet.ph"], card.Vm.SolraNexFileNames);

        card.Dir.Write("SOLRANEX/Added.ph", "");
        card.Vm.RefreshFileListCommand.Execute(null);
        // Refresh picks up a file written after the editor loaded the card, and the list stays
        // sorted, so Added.ph comes first.
        Assert.Equal(["Added.ph", "Howl.ph", "Quiet.ph"], card.Vm.SolraNexFileNames);

        File.Delete(card.Dir.PathOf("SOLRANEX/Added.ph"));
        // Reload queues UI work, so RunJobs must run before the list is checked.
        card.Vm.ReloadDeviceCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Howl.ph", "Quiet.ph"], card.Vm.SolraNexFileNames);
    }

    [AvaloniaFact]
    public void OpensAScript()
    {
        using var card = new EditorCard().Open("Howl.ph");
        // The fixture wrote CRLF-terminated lines. Each line becomes one step without its line
        // ending, and ScriptText joins them back with the platform newline.
        Assert.Equal([$"SELECT_SOUND S1 \"{Howl}\"", "PLAY S1", "WAIT_SECONDS 1", "END"], card.Lines);
        Assert.Equal(string.Join(Environment.NewLine, card.Lines), card.Vm.ScriptText);
        // Opening by itself leaves the script unmodified, and a duration estimate is computed
        // straight away.
        Assert.False(card.Vm.IsDirty);
        Assert.NotNull(card.Vm.EstimatedDurationText);
    }

    [AvaloniaFact]
    public async Task CreatesAnEmptyScript()
    {
        using var card = new EditorCard();
        // The typed name has no extension. The editor adds .ph, writes an empty file and selects
        // it.
        await card.Run(card.Vm.NewScriptCommand, Type("Dawn Run"));
        Assert.Equal("", card.Script("Dawn Run.ph"));
        Assert.Equal("Dawn Run.ph", card.Vm.SelectedFileName);
    }

    [AvaloniaFact]
    public async Task RenamesAScript()
    {
        using var card = new EditorCard().Open("Howl.ph");
        var text = card.Script("Howl.ph");
        // Renaming keeps the text exactly as it was, removes the old file and moves the selection
        // to the new name.
        await card.Run(card.Vm.RenameScriptCommand, Type("Morning"));
        Assert.Equal(text, card.Script("Morning.ph"));
        Assert.False(File.Exists(card.Dir.PathOf("SOLRANEX/Howl.ph")));
        Assert.Equal("Morning.ph", card.Vm.SelectedFileName);
    }

    [AvaloniaFact]
    public async Task DeletesAScriptAndSelectsTheNext()
    {
        using var card = new EditorCard().Open("Howl.ph");
        // Deleting asks first. Confirm answers that one dialog, and texts[0] holds its title and
        // text lines.
        var texts = await card.Run(card.Vm.DeleteScriptCommand, Confirm);
        Assert.Contains("Delete \"Howl.ph\" from your unit?", texts[0]);
        Assert.False(File.Exists(card.Dir.PathOf("SOLRANEX/Howl.ph")));
        // With Howl.ph gone, the one remaining script becomes the selection.
        Assert.Equal(["Quiet.ph"], card.Vm.SolraNexFileNames);
        Assert.Equal("Quiet.ph", card.Vm.SelectedFileName);
    }

    [AvaloniaFact]
    public async Task SavesTheScriptToTheCard()
    {
        // AddPlay uses the current channel S1. Saving opens no dialog, so Run only awaits the job.
        using var card = new EditorCard().Open("Quiet.ph", PickHowl);
        card.Vm.AddPlayCommand.Execute(null);
        await card.Run(card.Vm.SaveScriptCommand);
        // Every saved line ends in CRLF, including the last one.
        Assert.Equal($"SELECT_SOUND S1 \"{Howl}\"\r\nPLAY S1\r\n", card.Script("Quiet.ph"));
        Assert.False(card.Vm.IsDirty);
    }

    [AvaloniaFact]
    public async Task ExportsTheScriptWithItsSounds()
    {
        using var card = new EditorCard().Open("Howl.ph");
        var bundle = card.Dir.PathOf("Howl.prohunt");
        // The save chooser returns this path. Ok closes the summary dialog that follows the
        // export.
        card.Picks.Enqueue(bundle);
        var texts = await card.Run(card.Vm.ExportBundleCommand, Ok);
        using var zip = ZipFile.OpenRead(bundle);
        // The script sits at the archive root. Each sound it selects is stored under its
        // card-relative path, with forward slashes.
        Assert.Equal(["Howl.ph", "Sounds/Coyote/Howls/Lone Howl.wav"], zip.Entries.Select(e => e.FullName).Order());
        Assert.Contains("with the script and 1 sound", texts[0]);
    }

    [AvaloniaFact]
    public async Task ImportsABundleAndAddsItsSoundsToThePlaylist()
    {
        using var card = new EditorCard();
        var bundle = card.Dir.PathOf("Trip.prohunt");
        using (var zip = ZipFile.Open(bundle, ZipArchiveMode.Create))
        {
            // A hand-built bundle: a script selecting Sounds\Far\Away\Call.wav, and that sound
            // under the matching entry path.
            using (var script = new StreamWriter(zip.CreateEntry("Trip.ph").Open())) script.Write("SELECT_SOUND S1 \"Sounds\\Far\\Away\\Call.wav\"\r\nPLAY S1\r\n");
            using (var sound = zip.CreateEntry("Sounds/Far/Away/Call.wav").Open()) sound.Write(Wav(0.1));
        }
        card.Picks.Enqueue(bundle);

        // The first dialog offers import choices. Picking the playlist option leads to a summary,
        // which Ok closes.
        await card.Run(card.Vm.ImportBundleCommand, Pick("Import and add to playlist"), Ok);

        // The sound goes under Sounds/ProHunt Imported/<script name without .ph>/ with its bytes
        // unchanged, and the script's path is rewritten to match.
        Assert.Equal(Wav(0.1), File.ReadAllBytes(card.Dir.PathOf("Sounds/ProHunt Imported/Trip/Call.wav")));
        Assert.Equal("SELECT_SOUND S1 \"Sounds\\ProHunt Imported\\Trip\\Call.wav\"\r\nPLAY S1\r\n", card.Script("Trip.ph"));
        // The playlist gets one line per folder level, indented with one tab per level and
        // appended after the existing entries.
        Assert.EndsWith("ProHunt Imported\r\n\tTrip\r\n\t\tCall.wav\r\n", File.ReadAllText(card.Dir.PathOf("Sounds/PlayList.txt")));
        Assert.Equal("Trip.ph", card.Vm.SelectedFileName);

        // A bundle whose script the unit already has is refused, and nothing is written.
        card.Picks.Enqueue(bundle);
        // No answers are given: the refusal shows in EditError and no dialog opens.
        await card.Run(card.Vm.ImportBundleCommand);
        Assert.Equal("Your unit already has a script named \"Trip.ph\". Rename or delete it first, then import again.", card.Vm.EditError);
    }

    [AvaloniaFact]
    public async Task OffersToFixMovedSounds_AndWarnsOfMissingOnes()
    {
        using var card = new EditorCard();
        // One reference points at the howl's old path, and the other at a sound that never
        // existed.
        card.Dir.Write("SOLRANEX/Moved.ph", $"SELECT_SOUND S1 \"{Howl}\"\r\nSELECT_SOUND S2 \"Sounds\\Nowhere\\Gone.wav\"\r\n");
        // The sound moves while the card stays in; Reload reads the unit's sounds again.
        card.Dir.Write("Sounds/Coyote/Calls/Lone Howl.wav", File.ReadAllBytes(card.Dir.PathOf("Sounds/Coyote/Howls/Lone Howl.wav")));
        // The howl now exists only under Calls, with the same bytes.
        File.Delete(card.Dir.PathOf("Sounds/Coyote/Howls/Lone Howl.wav"));
        // Reload happens before Moved.ph opens, so the editor knows the new location when it
        // checks the script's sounds.
        card.Vm.ReloadDeviceCommand.Execute(null);

        // A step added above it while the dialog is open doesn't take the fix in its place.
        var texts = await card.Run(() => { card.Vm.SelectedFileName = "Moved.ph"; return Task.CompletedTask; },
            w => { card.Vm.Commands.Insert(0, ScriptCommand.Wait("SECONDS", 1)); Confirm(w); });
        // The fix and the warning may appear only after the dialog closes, so Until polls for
        // both.
        await TestApp.Until(() => card.Vm.IsDirty && card.Vm.HasUnresolvedSoundFilesWarning);

        // The dialog lists each movable sound as old path → new path.
        Assert.Contains(Howl + @" → Sounds\Coyote\Calls\Lone Howl.wav", texts[0]);
        Assert.StartsWith("Couldn't find on your unit: Gone.wav.", card.Vm.UnresolvedSoundFilesWarning);
        await card.Run(card.Vm.SaveScriptCommand);
        // The inserted wait is saved first, and the corrected path follows it.
        Assert.StartsWith("WAIT_SECONDS 1\r\nSELECT_SOUND S1 \"Sounds\\Coyote\\Calls\\Lone Howl.wav\"", card.Script("Moved.ph"));
    }

    [AvaloniaFact]
    public async Task AddsAChooseSoundStep()
    {
        using var card = new EditorCard().Open("Quiet.ph");
        // The chooser returns an absolute path inside the card. The step stores it relative to the
        // card root, with backslashes, on channel S1.
        card.Picks.Enqueue(card.Dir.PathOf("Sounds/Prey/Rabbit/Cottontail Distress.wav"));
        await card.Run(card.Vm.AddSelectSoundCommand);
        Assert.Equal([$"SELECT_SOUND S1 \"{Rabbit}\""], card.Lines);
    }

    [AvaloniaFact]
    public void AddsPlayPauseResumeStopAndEnd()
    {
        // Each step goes to the default channel S1. Lines[1..] skips the Choose sound step.
        using var card = new EditorCard().Open("Quiet.ph", PickHowl);
        foreach (var command in new[] { card.Vm.AddPlayCommand, card.Vm.AddPauseCommand, card.Vm.AddResumeCommand, card.Vm.AddStopCommand, card.Vm.AddEndCommand })
        {
            command.Execute(null);
        }
        // The order of these lines matches the order of execution, since Resume is refused unless
        // a Pause comes before it.
        Assert.Equal(["PLAY S1", "PAUSE S1", "RESUME S1", "STOP S1", "END"], card.Lines[1..]);
    }

    [AvaloniaFact]
    public async Task AddsATimedWait()
    {
        using var card = new EditorCard().Open("Quiet.ph");
        // The Minutes button switches the unit, then Type fills in the amount and confirms.
        await card.Run(card.Vm.AddWaitCommand, w => { Click("MinutesButton")(w); Type("2", "AmountTextBox")(w); });
        Assert.Equal(["WAIT_MINUTES 2"], card.Lines);
    }

    [AvaloniaFact]
    public async Task AddsAWaitThatPlaysTheSoundNTimes()
    {
        using var card = new EditorCard().Open("Quiet.ph", PickHowl, ScriptCommand.Play("S1"));
        // The Reps mode derives the wait from the sound file's length, so a Choose sound step and
        // a Play step must already be present.
        await card.Run(card.Vm.AddPlayForCommand, w => { Click("RepsModeButton")(w); Type("4", "RepsTextBox")(w); });
        // The howl is 0.5 s long: four plays take 2 s, less the second the Play step takes.
        Assert.Equal("WAIT_SECONDS 1", card.Lines[^1]);
    }

    [AvaloniaFact]
    public async Task AddsAVolumeJustBeforeItsPlay_AndReplacesItThere()
    {
        using var card = new EditorCard().Open("Quiet.ph", PickHowl, ScriptCommand.Play("S1"));
        // Volume is inserted directly before the Play it affects, not appended at the end.
        await card.Run(card.Vm.AddVolumeCommand, Type("20"));
        Assert.Equal([$"SELECT_SOUND S1 \"{Howl}\"", "VOLUME S1 20", "PLAY S1"], card.Lines);
        // A second Volume replaces the one already in front of that Play instead of stacking a new
        // one.
        await card.Run(card.Vm.AddVolumeCommand, Type("30"));
        Assert.Equal([$"SELECT_SOUND S1 \"{Howl}\"", "VOLUME S1 30", "PLAY S1"], card.Lines);
    }

    [AvaloniaFact]
    public async Task AddsAPitchWithItsPlay_AndA32bSoundOnlyLowers()
    {
        using var card = new EditorCard().Open("Quiet.ph", PickHowl);
        // S1 has no Play yet, so the editor adds PLAY S1 and puts the pitch after it.
        await card.Run(card.Vm.AddPitchCommand, Pitch(3));
        Assert.Equal(["PLAY S1", "PITCH S1 3"], card.Lines[1..]);

        // A second sound on S2. Choosing S2 makes the next Pitch target it.
        card.Vm.AddCommand(ScriptCommand.SelectSound("S2", @"Sounds\Prey\Birds\Woodpecker.32b"));
        card.Vm.SelectChannelCommand.Execute("S2");
        await card.Run(card.Vm.AddPitchCommand, Pitch(5));
        // A request to raise this .32b sound by 5 is written as 0.
        Assert.Equal(["PLAY S2", "PITCH S2 0"], card.Lines[^2..]);
    }

    [AvaloniaFact]
    public async Task AddsAVolumeFade()
    {
        using var card = new EditorCard().Open("Quiet.ph", PickHowl, ScriptCommand.Play("S1"));
        // From and To are set directly. Type fills OverBox and then confirms.
        await card.Run(card.Vm.AddFadeCommand, w =>
        {
            w.FindControl<TextBox>("FromBox")!.Text = "10";
            w.FindControl<TextBox>("ToBox")!.Text = "30";
            Type("10 seconds", "OverBox")(w);
        });
        // The boxes hold percent of full volume: the first level goes just before the Play, the ramp follows it.
        Assert.Equal([$"VOLUME S1 {SolraNexFade.PercentToLevel(10)}", "PLAY S1"], card.Lines[1..3]);
        // The ramp ends at the level for 30 percent.
        Assert.Equal($"VOLUME S1 {SolraNexFade.PercentToLevel(30)}", card.Lines.Last(l => l.StartsWith("VOLUME")));
        Assert.Contains("WAIT_SECONDS 1", card.Lines);
    }

    [AvaloniaFact]
    public async Task AddsARepeat()
    {
        using var card = new EditorCard().Open("Howl.ph");
        // Index 2 is the WAIT_SECONDS step, so the Repeat goes right after it and before END.
        card.Vm.SelectedCommand = card.Vm.Commands[2];
        await card.Run(card.Vm.AddLoopCommand, Type("3"));
        Assert.Equal("LOOP 3", card.Lines[3]);
    }

    [AvaloniaFact]
    public async Task AddsALimiterLevel()
    {
        using var card = new EditorCard().Open("Quiet.ph");
        // A negative threshold is accepted and written exactly as typed.
        await card.Run(card.Vm.AddAglCommand, Type("-5"));
        Assert.Equal(["AGL_THRESHOLD -5"], card.Lines);
    }

    [AvaloniaFact]
    public async Task AddsUnitSettingSteps_GatedByTheUnitsFeatures()
    {
        using var card = new EditorCard().Open("Quiet.ph");
        // Each setting dialog lists its options, and Pick chooses one. The lines appear in the
        // order the steps were added.
        await card.Run(card.Vm.SetAudioModeCommand, Pick("STEREO"));
        await card.Run(card.Vm.SetDecoy1OnOffCommand, Pick("ON"));
        await card.Run(card.Vm.SetFrontTweeterCommand, Pick("OFF"));
        Assert.Equal(["MONO_STEREO_MODE STEREO", "DECOY_1_ON_OFF ON", "SPKR1_TWTR_ON_OFF OFF"], card.Lines);
        Assert.True(card.Vm.SupportsIndividualSpeakers);

        // Same folder, X48 profile: the front tweeter command is enabled exactly when that profile
        // supports individual speakers.
        card.Vm.SetDevice(new ConnectedDevice(new DriveInfo(card.Dir.Root), DeviceProfileCatalog.X48));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(DeviceProfileCatalog.X48.Features.SupportsIndividualSpeakers, card.Vm.SetFrontTweeterCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public void AddsAReset()
    {
        using var card = new EditorCard().Open("Quiet.ph");
        // Reset adds a RESET step with no dialog.
        card.Vm.ResetScriptCommand.Execute(null);
        Assert.Equal(["RESET"], card.Lines);
    }

    [AvaloniaFact]
    public async Task ChangesAStep()
    {
        using var card = new EditorCard().Open("Quiet.ph", PickHowl, ScriptCommand.Volume("S1", 20), ScriptCommand.Play("S1"));
        // The step to edit is passed as the command's parameter. The edit dialog is answered with
        // the default NameTextBox and ConfirmButton.
        await card.Run(() => card.Vm.EditCommandCommand.ExecuteAsync(card.Vm.Commands[1]), Type("35"));
        Assert.Equal("VOLUME S1 35", card.Lines[1]);
        Assert.True(card.Vm.IsDirty);
    }

    [AvaloniaFact]
    public void MovesAStepUpAndDown()
    {
        using var card = new EditorCard().Open("Howl.ph");
        // Index 2 is WAIT_SECONDS. Moving it up swaps it with PLAY S1, and the selection follows
        // it, so moving down restores the order.
        card.Vm.SelectedCommand = card.Vm.Commands[2];
        card.Vm.MoveCommandUpCommand.Execute(null);
        Assert.Equal(["WAIT_SECONDS 1", "PLAY S1"], card.Lines[1..3]);
        card.Vm.MoveCommandDownCommand.Execute(null);
        Assert.Equal(["PLAY S1", "WAIT_SECONDS 1"], card.Lines[1..3]);
        Assert.True(card.Vm.IsDirty);
    }

    [AvaloniaFact]
    public async Task RemovesOneStep_ThenAll()
    {
        using var card = new EditorCard().Open("Howl.ph");
        // Index 3 is END. Removing it leaves three steps, which the confirmation then counts.
        card.Vm.SelectedCommand = card.Vm.Commands[3];
        card.Vm.RemoveSelectedCommandCommand.Execute(null);
        Assert.Equal("WAIT_SECONDS 1", card.Lines[^1]);
        var texts = await card.Run(card.Vm.RemoveAllCommandsCommand, Confirm);
        Assert.Contains("Remove all 3 steps from this script?", texts[0]);
        Assert.Empty(card.Vm.Commands);
        Assert.True(card.Vm.HasNoCommands);
    }

    [AvaloniaFact]
    public void NewStepsGoToTheChosenChannel()
    {
        using var card = new EditorCard().Open("Quiet.ph");
        // Choosing channel S2 is enough for a Play on S2, even without a Choose sound step.
        card.Vm.SelectChannelCommand.Execute("S2");
        card.Vm.AddPlayCommand.Execute(null);
        Assert.Equal(["PLAY S2"], card.Lines);
    }

    [AvaloniaFact]
    public async Task PreviewsFromTheStartOrAStep_WithPauseResumeAndStop()
    {
        // The 30 second wait keeps the preview on one step long enough to pause and resume it.
        using var card = new EditorCard().Open("Quiet.ph", PickHowl, ScriptCommand.Play("S1"), ScriptCommand.Wait("SECONDS", 30), ScriptCommand.Stop("S1"));
        // This is not awaited, because the preview has to run while the test steers it.
        var preview = card.Vm.StartPreviewCommand.ExecuteAsync(null);
        await TestApp.Until(() => card.Vm.PreviewCommand?.Keyword == "WAIT_SECONDS");
        card.Vm.PausePreviewCommand.Execute(null);
        Assert.True(card.Vm.IsPreviewPaused);
        card.Vm.ResumePreviewCommand.Execute(null);
        Assert.False(card.Vm.IsPreviewPaused);
        card.Vm.StopPreviewCommand.Execute(null);
        // Stop lets the preview's task complete.
        await preview;
        Assert.Equal("Stopped.", card.Vm.PreviewStatus);
        Assert.False(card.Vm.IsPreviewRunning);

        // Index 2 is the wait. Starting from here makes that exact step instance the current one.
        card.Vm.SelectedCommand = card.Vm.Commands[2];
        Assert.True(card.Vm.ShowPreviewFromHere);
        preview = card.Vm.StartPreviewFromHereCommand.ExecuteAsync(null);
        await TestApp.Until(() => card.Vm.PreviewCommand?.Keyword == "WAIT_SECONDS");
        Assert.Same(card.Vm.Commands[2], card.Vm.PreviewCommand);
        // A running preview can't be started again from the selected step.
        Assert.False(card.Vm.ShowPreviewFromHere || card.Vm.StartPreviewFromHereCommand.CanExecute(null));
        card.Vm.StopPreviewCommand.Execute(null);
        await preview;
        Assert.Equal("Stopped.", card.Vm.PreviewStatus);
    }

    [AvaloniaFact]
    public async Task AnalysesTheScript()
    {
        // Analyze is usable as soon as another script with steps opens, whatever was selected before.
        using var card = new EditorCard().Open("Quiet.ph", ScriptCommand.Play("S1"));
        card.Vm.SelectedCommand = card.Vm.Commands[0];
        var enabled = false;
        // Records the last CanExecute value reported through CanExecuteChanged. Opening Howl.ph
        // must raise the event with true.
        card.Vm.AnalyzeScriptCommand.CanExecuteChanged += (_, _) => enabled = card.Vm.AnalyzeScriptCommand.CanExecute(null);
        card.Open("Howl.ph");
        Assert.True(enabled);
        var texts = await card.Run(card.Vm.AnalyzeScriptCommand, Ok);
        // The analysis names the sound the script selects.
        Assert.Contains("Lone Howl", texts[0]);
    }

    [AvaloniaFact]
    public async Task RollsTheDiceFromTheShippedRecipes()
    {
        using var card = new EditorCard();
        // The method group is taken as a job, not an ICommand. The dialog lists each chosen sound
        // indented by seven spaces, followed by a total.
        var texts = await card.Run(card.Vm.RollTheDiceAsync, Ok);
        Assert.StartsWith("Dice Roll", texts[0]);
        Assert.Contains("Roll: ", texts[0]);
        Assert.Contains("       " + Howl, texts[0]);
        Assert.Contains("Total about ", texts[0]);
    }

    [AvaloniaFact]
    public void SwitchesTheEditorsPanes()
    {
        using var card = new EditorCard().Open("Howl.ph");
        var vm = card.Vm;
        vm.ToggleScriptTextCommand.Execute(null);
        vm.ToggleGuideCommand.Execute(null);
        vm.ToggleRemoteViewCommand.Execute(null);
        vm.ToggleDeviceCommandsExpandedCommand.Execute(null);
        // Each toggle flips one pane. Showing the script text hides the standard editor.
        Assert.True(vm.ShowScriptText && vm.ShowGuide && !vm.ShowStandardEditor && vm.RemoteViewVisible && vm.IsDeviceCommandsExpanded);
        Assert.True(vm.HasScriptList);
        vm.ToggleScriptListCommand.Execute(null);
        Assert.False(vm.HasScriptList);
        vm.ToggleScriptListCommand.Execute(null);
        Assert.True(vm.HasScriptList);
    }

    [AvaloniaFact]
    public async Task Placement_APitchAboveItsPlayGoesRightAfterIt_AVolumeWithNoPlayInTheInstantGoesAtTheSelection()
    {
        using var card = new EditorCard().Open("Quiet.ph", PickHowl, ScriptCommand.Play("S1"));
        card.Vm.SelectedCommand = card.Vm.Commands[0];
        // The selection is on the Choose sound step, above its Play, so the pitch is inserted
        // right after PLAY S1.
        await card.Run(card.Vm.AddPitchCommand, Pitch(-2));
        card.Vm.AddCommand(ScriptCommand.Wait("SECONDS", 1));
        // There is no Play at this point, so the Volume lands after the wait instead of moving in
        // front of PLAY S1.
        await card.Run(card.Vm.AddVolumeCommand, Type("12"));
        Assert.Equal(["PLAY S1", "PITCH S1 -2", "WAIT_SECONDS 1", "VOLUME S1 12"], card.Lines[1..]);
    }

    [AvaloniaFact]
    public async Task Refusals_KeepTheScriptAsItIs_AndSayWhy()
    {
        using var card = new EditorCard();
        var vm = card.Vm;
        // card.Lines builds a new array on each read, so before is a snapshot. A refusal must set
        // the exact message and leave every line as it was.
        async Task Refused(string message, Func<Task> job, params Action<Window>[] answers)
        {
            var before = card.Lines;
            await card.Run(job, answers);
            Assert.Equal(message, vm.EditError);
            Assert.True(vm.HasEditError);
            Assert.Equal(before, card.Lines);
        }

        // No script is selected yet, so adding any step is refused.
        await Refused("Pick or create a script first.", () => { vm.AddCommand(ScriptCommand.Play("S1")); return Task.CompletedTask; });
        // The existence check ignores case: "howl" clashes with Howl.ph, and the message quotes
        // the typed name with .ph added.
        await Refused("\"howl.ph\" already exists.", () => vm.NewScriptCommand.ExecuteAsync(null), Type("howl"));

        card.Open("Howl.ph");
        // Howl.ph has no Pause on S1.
        await Refused("Sound 1 isn't paused at this point, so there is nothing to resume. Add a Pause first.", () => { vm.AddResumeCommand.Execute(null); return Task.CompletedTask; });
        // 41 is one above the range of 0 to 40.
        await Refused("Volume must be a whole number between 0 and 40.", () => vm.AddVolumeCommand.ExecuteAsync(null), Type("41"));
        // No answer is supplied, so the refusal comes before any fade dialog opens.
        await Refused("Nothing runs after \"End of script\". Select a step before it, then add.", () => vm.AddFadeCommand.ExecuteAsync(null));
        vm.SelectChannelCommand.Execute("S2");
        vm.SelectedCommand = vm.Commands[2];
        // The selection is on the Play step, and S2 has no Choose sound step.
        await Refused("A pitch changes a sound while it plays. Add a Choose sound step for Sound 2 first, then add the Pitch.", () => vm.AddPitchCommand.ExecuteAsync(null));
        // This path lies at the card root, outside the Sounds folder.
        card.Picks.Enqueue(card.Dir.PathOf("Quiet.ph"));
        await Refused("That sound isn't inside your unit's Sounds folder. Pick one from the list.", () => vm.AddSelectSoundCommand.ExecuteAsync(null));

        // The first Repeat is accepted, so a second one is refused.
        await card.Run(vm.AddLoopCommand, Type("2"));
        await Refused("A script can have only one Repeat. Edit the existing one instead.", () => vm.AddLoopCommand.ExecuteAsync(null));
        // Decoy 1 is now on, so asking for ON again at the same point would change nothing.
        await card.Run(vm.SetDecoy1OnOffCommand, Pick("ON"));
        await Refused("Decoy 1 is already on at this point, so this step would change nothing. Pick the other setting, or select a different step.",
            () => vm.SetDecoy1OnOffCommand.ExecuteAsync(null), Pick("ON"));

        // Unsaved edits block renaming and bundles.
        await Refused("Save your changes to this script before renaming it.", () => vm.RenameScriptCommand.ExecuteAsync(null));
        await Refused("Save your changes to this script before exporting it.", () => vm.ExportBundleCommand.ExecuteAsync(null));
        await Refused("Save your changes to this script before importing another one.", () => vm.ImportBundleCommand.ExecuteAsync(null));
    }

    [AvaloniaFact]
    public async Task DirtyState_FollowsEditsSavesAndOpening()
    {
        using var card = new EditorCard().Open("Howl.ph");
        Assert.False(card.Vm.IsDirty);
        // Stop is appended after END on S1, which makes the script dirty. Saving writes it and
        // clears the flag.
        card.Vm.AddStopCommand.Execute(null);
        Assert.True(card.Vm.IsDirty);
        await card.Run(card.Vm.SaveScriptCommand);
        Assert.False(card.Vm.IsDirty);
        Assert.EndsWith("END\r\nSTOP S1\r\n", card.Script("Howl.ph"));

        card.Vm.ResetScriptCommand.Execute(null);
        // Switching away and back reloads the file, so the unsaved RESET is dropped and STOP S1 is
        // again the last step.
        card.Open("Quiet.ph").Open("Howl.ph");
        Assert.False(card.Vm.IsDirty);
        Assert.Equal("STOP S1", card.Lines[^1]);
    }

    [AvaloniaFact]
    public async Task Preview_RepeatsBackToTheTopAtALoop_AndStopsAtEnd()
    {
        // LOOP 1 sends the preview back to the top once. The second pass reaches END, so STOP S1
        // is never previewed.
        using var card = new EditorCard().Open("Quiet.ph", ScriptCommand.Play("S1"), ScriptCommand.Loop(1), ScriptCommand.End(), ScriptCommand.Stop("S1"));
        var played = new List<string>();
        card.Vm.PropertyChanged += (_, e) =>
        {
            // Records each step the preview lands on, as announced by PreviewCommand changes.
            if (e.PropertyName == nameof(card.Vm.PreviewCommand) && card.Vm.PreviewCommand is { } step) played.Add(step.RawLine);
        };
        await card.Vm.StartPreviewCommand.ExecuteAsync(null);
        Assert.Equal(["PLAY S1", "LOOP 1", "PLAY S1", "END"], played);
    }
}
