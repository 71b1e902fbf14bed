/*
 * Drives RemoteRecorderViewModel through its buttons while a script is open and checks the lines
 * the editor ends up holding. Further tests check RemoteSettingsLogic, the volume limits and the
 * mute rules directly. Press runs each button's command and then drains the UI dispatcher, so
 * follow-up work from one press has run before the next. Tests that change the shared
 * RemoteVolumeStep setting put it back and save it in finally, so later tests see the old value.
 * Playing builds the common starting state of a sound picked and playing on sound 1.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;
using SelsaRa.App.ViewModels;
using static SelsaRa.App.Tests.EditorCard;

namespace SelsaRa.App.Tests;

/// <summary>
/// The on-screen remote: presses on RemoteRecorderViewModel's buttons build the script open in
/// the SolraNex editor over a temporary X360 card (<see cref="EditorCard"/>), then the rules those presses rest on.
/// </summary>
public class RemoteDesignerTests
{
    /// <summary>
    /// The line expected when Lone Howl is picked for sound 1; Howl is the path from EditorCard.
    /// </summary>
    private static readonly string PickHowl = $"SELECT_SOUND S1 \"{Howl}\"";

    /// <summary>
    /// Buttons are found by Id with Single, so an unknown or repeated id throws instead of pressing
    /// nothing.
    /// </summary>
    private static async Task Press(EditorCard card, params string[] ids)
    {
        foreach (var id in ids)
        {
            await card.Vm.Remote.Buttons.Single(b => b.Id == id).PressCommand.ExecuteAsync(null);
            // RunJobs runs queued dispatcher work now, so changes a press posts are visible to the
            // next press or assertion.
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>
    /// Each screen row as its label then its value, e.g. "Speed" and "Fast" give "Speed Fast". A
    /// row with no value is just its label.
    /// </summary>
    private static string[] Rows(EditorCard card) => card.Vm.Remote.Rows.Select(r => (r.Text.Trim() + " " + r.ValueText).Trim()).ToArray();

    /// <summary>
    /// Title and rows in one string, e.g. "Sounds: + Coyote"; in these tests folder rows begin with
    /// "+".
    /// </summary>
    private static string Screen(EditorCard card) => card.Vm.Remote.ScreenTitle + ": " + string.Join(", ", Rows(card));

    /// <summary>Quiet.ph opened beside the remote, with Lone Howl picked for sound 1 on the remote's screen.</summary>
    private static async Task<EditorCard> Playing()
    {
        var card = new EditorCard().Open("Quiet.ph");
        card.Vm.ToggleRemoteViewCommand.Execute(null);
        // The first Play opens Sounds, two more open Coyote and then Howls, and the fourth picks
        // Lone Howl, adding SELECT_SOUND and PLAY S1.
        await Press(card, "play", "play", "play", "play");
        return card;
    }

    [AvaloniaFact]
    public async Task BrowsesTheUnitsSoundsOnTheScreen_PicksOne_AndSwapsItFromTheFolders()
    {
        Assert.NotNull(App.Services);
        using var card = new EditorCard().Open("Quiet.ph");
        var remote = card.Vm.Remote;
        card.Vm.ToggleRemoteViewCommand.Execute(null);
        Assert.True(card.Vm.RemoteViewVisible && card.Vm.IsRemoteViewAvailable);
        // The screen starts at the top with only the Sounds folder.
        Assert.Equal(["+ Sounds"], Rows(card));

        await Press(card, "play");
        Assert.Equal("Sounds: + Coyote", Screen(card));
        await Press(card, "play", "play");
        Assert.Equal("Howls: Lone Howl", Screen(card));
        await Press(card, "play");
        Assert.Equal([PickHowl, "PLAY S1"], card.Lines);
        Assert.Equal("Lone Howl", remote.PanelOne.SoundName);

        // Without a playlist the screen lists the Sounds folders; a selected SELECT_SOUND step has its sound swapped.
        File.Delete(card.Dir.PathOf("Sounds/PlayList.txt"));
        // Tells the remote to read the card's sounds again now that the playlist is gone.
        remote.InvalidateSounds();
        card.Vm.SelectedCommand = card.Vm.Commands[0];
        // Selecting the SELECT_SOUND step moves the screen to that sound's folder, which happens
        // later, so the test waits for it.
        await TestApp.Until(() => remote.ScreenTitle == "Howls");
        // Back twice climbs out of Howls, Down moves to the next folder and Play opens Prey.
        await Press(card, "back", "back", "down", "play");
        Assert.Equal("Prey: + Birds, + Rabbit", Screen(card));
        await Press(card, "down", "play", "play");
        // Picking Rabbit while that step is selected rewrites it instead of adding lines.
        Assert.Equal([$"SELECT_SOUND S1 \"{Rabbit}\"", "PLAY S1"], card.Lines);
    }

    [AvaloniaFact]
    public async Task VolumeGoesBeforeThePlay_ThenChangesThere_OrChangesASelectedVolumeStep()
    {
        using var card = await Playing();
        await Press(card, "volu");
        // The first Volume Up puts a VOLUME line before the PLAY rather than after it.
        Assert.Equal([PickHowl, "VOLUME S1 6", "PLAY S1"], card.Lines);
        await Press(card, "volu", "volu", "vold");
        // Later presses change that same VOLUME line instead of adding more.
        Assert.Equal([PickHowl, "VOLUME S1 7", "PLAY S1"], card.Lines);
        // The left footer shows the channel and its current level.
        Assert.Equal("S1 Vol 7", card.Vm.Remote.ScreenFooterLeft);

        card.Vm.SelectedCommand = card.Vm.Commands[1];
        // Volume Down on a selected VOLUME step lowers it in place and marks the script as
        // changed.
        await Press(card, "vold");
        Assert.Equal("VOLUME S1 6", card.Lines[1]);
        Assert.True(card.Vm.IsDirty);
    }

    [AvaloniaFact]
    public async Task MuteDecoysAndMotionAddTheirSteps()
    {
        using var card = await Playing();
        var remote = card.Vm.Remote;
        await Press(card, "mute");
        // Mute on a playing sound lights the mute lamp and adds PAUSE S1; a second Mute adds
        // RESUME S1.
        Assert.True(remote.ScreenMuted);
        await Press(card, "mute", "d1", "d2");
        Assert.Equal([PickHowl, "PLAY S1", "PAUSE S1", "RESUME S1", "DECOY_1_ON_OFF ON", "DECOY_2_ON_OFF ON"], card.Lines);

        // Pressing a decoy on its own selected step flips that step; elsewhere a press adds the opposite state.
        card.Vm.SelectedCommand = card.Vm.Commands[4];
        await Press(card, "d1");
        Assert.Equal("DECOY_1_ON_OFF OFF", card.Lines[4]);
        card.Vm.SelectedCommand = null;
        await Press(card, "d2", "u1");
        // Decoy 2 is on at the end of the script, so D2 adds OFF. U1 adds a speed line at MED and
        // then ON.
        Assert.Equal(["DECOY_2_ON_OFF OFF", "ADVX360_SPEED MED", "ADVX360_ON_OFF ON"], card.Lines[6..]);
        // The button lamps follow the state at the end of the script.
        Assert.True(remote.Buttons.Single(b => b.Id == "u1").IsActive);
        Assert.False(remote.Buttons.Single(b => b.Id == "d2").IsActive);
    }

    [AvaloniaFact]
    public async Task SettingsScreens_ShowTheValueAtThisPoint_AndKeepingAChangeAddsItsStep()
    {
        using var card = new EditorCard().Open("Howl.ph");
        var settings = App.Services!.GetRequiredService<ISettingsService>();
        // RemoteVolumeStep is shared app settings, so it is kept here and restored in finally.
        var saved = settings.Current.RemoteVolumeStep;
        try
        {
            await Press(card, "back");
            // Back from the sound browser opens the settings menu.
            Assert.Equal("Menu: FoxFeatures, Decoy Settings, Sound Settings", Screen(card));
            await Press(card, "down", "play");
            // Down then Play opens Decoy Settings, with on/off, speed and LED rows for each decoy.
            Assert.Equal(["Decoy 1 Off", "Speed Medium", "LED Off", "Decoy 2 Off", "Speed Medium", "LED Off"], Rows(card));
            await Press(card, "down", "play", "up");
            Assert.Equal("Speed Fast", Rows(card)[1]);
            // Up shows the next value highlighted but adds nothing until Play keeps it.
            Assert.True(card.Vm.Remote.Rows[1].IsValueSelected);
            await Press(card, "play");
            Assert.Equal("DECOY_1_SPEED FAST", card.Lines[^1]);

            // Volume Step is kept in the settings, not in the script.
            await Press(card, "back", "down", "play", "play", "up", "up", "up", "up", "play");
            Assert.Equal("Volume Step 5", Rows(card)[0]);
            Assert.Equal(5, settings.Current.RemoteVolumeStep);
            // Still the five lines from after the decoy step, so keeping Volume Step added no
            // line.
            Assert.Equal(5, card.Lines.Length);
        }
        finally
        {
            // Puts the saved step back and saves it, so the value on disk matches the value before
            // the test.
            settings.Current.RemoteVolumeStep = saved;
            settings.Save();
        }
    }

    [AvaloniaFact]
    public async Task FoxFusionScreen_ChangesPitch_SwitchesSounds_AndAHoldTurnsItOffStoppingSound2()
    {
        using var card = await Playing();
        var remote = card.Vm.Remote;
        // FoxFusion opens its screen and turns it on with sound 1 highlighted; each Up adds a
        // PITCH S1 line one higher.
        await Press(card, "fusion", "up", "up");
        Assert.True(remote.IsFoxFusionView && remote.IsFoxFusionOn);
        Assert.Equal([PickHowl, "PLAY S1", "PITCH S1 1", "PITCH S1 2"], card.Lines);
        Assert.Equal((2, true), (remote.PanelOne.Pitch, remote.PanelOne.IsHighlighted));

        // FoxFusion again highlights sound 2; Play/Select picks its sound and comes back to the FoxFusion screen.
        await Press(card, "fusion", "play", "play", "play", "play", "play");
        Assert.Equal(["SELECT_SOUND S2 \"" + Howl + "\"", "PLAY S2"], card.Lines[4..]);
        Assert.True(remote.IsFoxFusionView);
        Assert.Equal(("Lone Howl", true), (remote.PanelTwo.SoundName, remote.PanelTwo.IsHighlighted));

        // After LongPressFoxFusion, the next FoxFusion press turns FoxFusion off, adds STOP S2 and
        // puts the selection back on S1.
        remote.LongPressFoxFusion();
        await Press(card, "fusion");
        Assert.Equal("STOP S2", card.Lines[^1]);
        Assert.Equal("FoxFusion is off and sound 2 is stopped, as on the unit.", remote.Message);
        Assert.False(remote.IsFoxFusionOn || remote.IsFoxFusionView);
        Assert.Equal("S1", card.Vm.SelectedChannel);
    }

    [AvaloniaFact]
    public async Task RecordsANewScriptLive_WithTheElapsedTime()
    {
        using var card = new EditorCard().Open("Quiet.ph");
        var vm = card.Vm;
        // With no step selected, recording starts a new script.
        Assert.Equal("record a new script", vm.StartRecordingTip);
        vm.StartRecordingCommand.Execute(null);
        Assert.True(vm.IsRecording);
        // The right footer shows the elapsed recording time, starting at 0:00.
        Assert.Equal("● 0:00", vm.Remote.ScreenFooterRight);

        await Press(card, "play", "play", "play", "play", "volu", "mute");
        Assert.Equal([PickHowl, "VOLUME S1 6", "PLAY S1", "PAUSE S1"], card.Lines);
        // Each recorded press selects the step it added, and saving stays disabled while
        // recording.
        Assert.Same(vm.Commands[^1], vm.SelectedCommand);
        Assert.False(vm.SaveScriptCommand.CanExecute(null));

        vm.EndRecordingCommand.Execute(null);
        Assert.False(vm.IsRecording);
        // The summary gives minutes and seconds; this test runs in well under ten seconds.
        Assert.StartsWith("Recorded for 0:0", vm.RecordingSummary);
        // Ending clears the time from the footer and enables saving for the changed script.
        Assert.Equal("", vm.Remote.ScreenFooterRight);
        Assert.True(vm.IsDirty && vm.SaveScriptCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task RecordsAfterStepN_AndEndingPutsTheLaterStepsBack()
    {
        using var card = new EditorCard().Open("Howl.ph");
        var vm = card.Vm;
        vm.SelectedCommand = vm.Commands[1];
        // The tip counts steps from one, so Commands[1] is step 2 of the four lines.
        Assert.Equal("record after step 2 of 4", vm.StartRecordingTip);
        vm.StartRecordingCommand.Execute(null);
        // Starting sets aside the steps after the selection, leaving the first two.
        Assert.Equal([PickHowl, "PLAY S1"], card.Lines);

        // While recording every press adds a step: a press on the decoy's own selected step adds its opposite.
        await Press(card, "d1", "volu", "d1");
        // Volume Up still goes before the PLAY while recording.
        Assert.Equal([PickHowl, "VOLUME S1 6", "PLAY S1", "DECOY_1_ON_OFF ON", "DECOY_1_ON_OFF OFF"], card.Lines);

        vm.EndRecordingCommand.Execute(null);
        // Ending puts the set-aside WAIT_SECONDS 1 and END back after the recorded steps.
        Assert.Equal([PickHowl, "VOLUME S1 6", "PLAY S1", "DECOY_1_ON_OFF ON", "DECOY_1_ON_OFF OFF", "WAIT_SECONDS 1", "END"], card.Lines);
    }

    [AvaloniaFact]
    public async Task Rule_SettingsStepAndCommit()
    {
        // Screens[1] is Decoy Settings; its row 0 is decoy 1's on/off and row 1 its speed.
        var speed = RemoteSettingsLayout.X360.Screens[1].Rows[1];
        var decoy = RemoteSettingsLayout.X360.Screens[1].Rows[0];
        // The on/off row wraps, so one step down from OFF gives ON.
        Assert.Equal("ON", RemoteSettingsLogic.StepValue(decoy, "OFF", -1));
        // Speed does not wrap: up from FAST stays FAST. A missing or unknown value stepping down
        // gives SLOW.
        Assert.Equal(["FAST", "SLOW", "SLOW"], new[] { RemoteSettingsLogic.StepValue(speed, "FAST", 1),
            RemoteSettingsLogic.StepValue(speed, null, -1), RemoteSettingsLogic.StepValue(speed, "bogus", -1) });
        // CommitStep returns null when the kept value equals the current one ignoring case, or
        // isn't one of the row's values.
        Assert.Null(RemoteSettingsLogic.CommitStep(speed, "MED", "med"));
        Assert.Null(RemoteSettingsLogic.CommitStep(speed, "MED", "BOGUS"));
        Assert.Equal("DECOY_1_SPEED FAST", RemoteSettingsLogic.CommitStep(speed, "MED", "FAST")!.RawLine);

        ScriptCommand[] steps = [ScriptCommand.Simple("DECOY_1_ON_OFF", "ON"), ScriptCommand.Simple("DECOY_1_ON_OFF", "BOGUS"), ScriptCommand.Reset(),
            ScriptCommand.Simple("DECOY_1_SPEED", "FAST"), ScriptCommand.Reset()];
        // CurrentValue takes the latest valid step for the setting at or before the index, and -1
        // means before any step. With no step yet the value is OFF. Index 0 gives ON, BOGUS is
        // skipped so index 1 stays ON, and RESET at index 2 brings back OFF.
        Assert.Equal(["OFF", "ON", "ON", "OFF"], new[] { -1, 0, 1, 2 }.Select(i => RemoteSettingsLogic.CurrentValue(steps, i, decoy)));
        // The RESET at index 4 leaves speed at the FAST set at index 3.
        Assert.Equal("FAST", RemoteSettingsLogic.CurrentValue(steps, 4, speed));

        // On the remote: the value the script already holds adds nothing, a dimmed row can't be edited, a selected
        // step of the same setting is rewritten in place, and turning the motion on where a rate is set adds no rate.
        using var card = new EditorCard().Open("Howl.ph");
        await Press(card, "back", "down", "play", "play", "play");
        // Keeping the value the script already holds adds nothing and says so.
        Assert.Contains("already Off", card.Vm.Remote.Message);
        await Press(card, "back", "up", "play", "down", "down", "play");
        Assert.Contains("isn't something a script can change", card.Vm.Remote.Message);
        // The script still has the four lines Howl.ph opened with.
        Assert.Equal(4, card.Lines.Length);
        await Press(card, "up", "play", "down", "play");
        // Keeping a motion speed adds an ADVX360_SPEED line with the row's value.
        Assert.Equal("ADVX360_SPEED SLOW-MED", card.Lines[^1]);
        await Press(card, "play", "down", "play");
        Assert.Equal(["ADVX360_SPEED SLOW"], card.Lines[4..]);
        await Press(card, "u1");
        Assert.Equal(["ADVX360_SPEED SLOW", "ADVX360_ON_OFF ON"], card.Lines[4..]);
    }

    [AvaloniaFact]
    public async Task Rule_VolumeStepIsOneOfItsValues_AndTheLevelStaysWithin0To40()
    {
        var settings = App.Services!.GetRequiredService<ISettingsService>();
        var playlists = App.Services!.GetRequiredService<IPlaylistService>();
        var saved = settings.Current.RemoteVolumeStep;
        using var card = await Playing();
        // Builds a second remote on the same editor that uses the given volume step, so each loop
        // pass presses with its own step.
        RemoteRecorderViewModel Remote(int step)
        {
            settings.Current.RemoteVolumeStep = step;
            var remote = new RemoteRecorderViewModel(card.Vm, playlists, settings);
            remote.SetDevice(card.Device);
            return remote;
        }
        try
        {
            var lines = new List<string>();
            foreach (var step in new[] { 4, 3, 5 })
            {
                using var remote = Remote(step);
                card.Vm.SelectedCommand = card.Vm.Commands[^1];
                await remote.Buttons.Single(b => b.Id == "volu").PressCommand.ExecuteAsync(null);
                lines.Add(card.Lines[1]);
            }
            // With step 4 the first press gives 6. The remotes with steps 3 and 5 then raise that
            // same line to 9 and 14.
            Assert.Equal(["VOLUME S1 6", "VOLUME S1 9", "VOLUME S1 14"], lines);

            using var five = Remote(5);
            card.Vm.CommitCommandEditing(card.Vm.Commands[1], ScriptCommand.Volume("S1", 38), null);
            await five.Buttons.Single(b => b.Id == "volu").PressCommand.ExecuteAsync(null);
            // 38 plus 5 stops at 40.
            Assert.Equal("VOLUME S1 40", card.Lines[1]);
            card.Vm.CommitCommandEditing(card.Vm.Commands[1], ScriptCommand.Volume("S1", 2), null);
            await five.Buttons.Single(b => b.Id == "vold").PressCommand.ExecuteAsync(null);
            // 2 minus 5 stops at 0.
            Assert.Equal("VOLUME S1 0", card.Lines[1]);
        }
        finally
        {
            settings.Current.RemoteVolumeStep = saved;
            settings.Save();
        }
    }

    [AvaloniaFact]
    public async Task Rule_MutePausesAPlayingSound_ResumesIt_AndStartsASoundPickedWhileMuted()
    {
        using var card = new EditorCard().Open("Quiet.ph");
        card.Vm.ToggleRemoteViewCommand.Execute(null);
        await Press(card, "mute");
        // Mute with nothing playing adds no step and explains why.
        Assert.Equal("Nothing is playing on sound 1.", card.Vm.Remote.Message);
        Assert.Empty(card.Lines);

        await Press(card, "play", "play", "play", "play", "mute");
        // A sound picked while muted waits: only its SELECT_SOUND is added, and un-muting plays it, then resumes.
        card.Vm.SelectedCommand = null;
        await Press(card, "play");
        Assert.Equal([PickHowl, "PLAY S1", "PAUSE S1", PickHowl], card.Lines);
        Assert.Contains("muted", card.Vm.Remote.Message);
        await Press(card, "mute");
        // Un-muting plays the waiting sound, then resumes.
        Assert.Equal(["PLAY S1", "RESUME S1"], card.Lines[4..]);
        Assert.False(card.Vm.Remote.ScreenMuted);

        // The Mute lamp follows the sound on screen.
        await Press(card, "mute");
        card.Vm.SelectedChannel = "S2";
        // The lamp shows sound 2, which has never been muted.
        Assert.False(card.Vm.Remote.ScreenMuted);
        card.Vm.SelectedChannel = "S1";
        Assert.True(card.Vm.Remote.ScreenMuted);
    }
}
