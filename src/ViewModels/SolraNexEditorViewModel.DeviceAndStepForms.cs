/*
 * Connects the editor to a device and provides the forms that add script steps. SetDevice resets
 * the remote view and, when a device is present, the command catalog; then it updates the bound
 * connection state on the UI thread. Most Add methods first clear the edit error, ask for a value
 * through the dialog service and check its range. They then append through AddCommand, or report a
 * problem through EditError/HasEditError or SetError. The Fade and Pitch forms use
 * SolraNexPlacement to find whether the target sound plays at the selected step, or at the last
 * step when none is selected. That decides whether a Play row is added or reused first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

public sealed partial class SolraNexEditorViewModel : ViewModelBase, IDisposable
{
    public void SetDevice(ConnectedDevice? device)
    {
        // Remote is disposed before it is given the new device, and it is given the device again
        // inside the posted UI update.
        _connectedDevice = device;
        Remote.Dispose();
        if (device is not null)
        {
            // The catalog is reset only when a device arrives, so disconnecting leaves it as it
            // was.
            ScriptCommandCatalogDefaults.ResetCatalog();
        }
        Remote.SetDevice(device);
        if (device is null)
        {
            IsDeviceConnected = false;
            IsRemoteViewAvailable = false;
            // Clears the list on the UI thread; if Invoke throws, the list is cleared directly on
            // the calling thread instead.
            try { Dispatcher.UIThread.Invoke(() => SoundFiles.Clear()); } catch { SoundFiles.Clear(); }
            RefreshFileListCommand.NotifyCanExecuteChanged();
            return;
        }

        // Sound files are read on the calling thread before posting, so the posted lambda only
        // works with a ready list.
        var sounds = device.EnumerateSoundFiles().ToList();
        // Post is asynchronous, so IsDeviceConnected and the other bound values change only after
        // SetDevice has returned.
        Dispatcher.UIThread.Post(() =>
        {
            IsDeviceConnected = true;
            IsRemoteViewAvailable = device.Profile.RemoteFace is not null;
            MotionName = ScriptCommandCatalog.MotionName;
            BottomSpeakerName = ScriptCommandCatalog.BottomSpeakerName;
            Remote.SetDevice(device);
            SupportsIndividualSpeakers = device.Profile.Features.SupportsIndividualSpeakers;
            SupportsDecoyLedAndSpeed = device.Profile.Features.SupportsDecoyLedAndSpeed;
            SetSoundFiles(sounds);
            LoadFromDevice(device);
            RefreshFileListCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>
    /// Runs with no cancellation and logs any exception instead of rethrowing it, so awaiting
    /// callers never see a failure.
    /// </summary>
    public async Task PreviewStepAsync(ScriptCommand command)
    {
        try
        {
            await PreviewStepAsync(command, CancellationToken.None);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("SolraNex recording: couldn't play a step", ex);
        }
    }

    private async Task AddLoopAsync()
    {
        EditError = null;
        HasEditError = false;
        // Only one LOOP row is allowed, and this check runs before the dialog opens.
        if (Commands.Any(c => c.Keyword == "LOOP"))
        {
            SetError("A script can have only one Repeat. Edit the existing one instead.");
            return;
        }

        var text = await _dialogService.ShowTextInputAsync(
            "Repeat",
            "After playing once, repeat everything back to the start of the script how many more times? (1-100)",
            "Add");
        // Null or empty input means the dialog was cancelled, so no error is shown.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Input is trimmed first, so " 5 " is accepted, while "0" and "101" fail the range check.
        if (!int.TryParse(text.Trim(), out var count) || count < 1 || count > 100)
        {
            EditError = "Repeat count must be a whole number between 1 and 100.";
            HasEditError = true;
            return;
        }

        AddCommand(ScriptCommand.Loop(count));
    }

    /// <summary>
    /// The toolkit generates AddAglCommand from this method.
    /// </summary>
    [RelayCommand]
    private async Task AddAglAsync()
    {
        EditError = null;
        HasEditError = false;
        var text = await _dialogService.ShowTextInputAsync(
            "Limiter Level",
            "Set the audio limiter level (-30 to 21).",
            "Add");
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        if (!int.TryParse(text.Trim(), out var level) || level < -30 || level > 21)
        {
            EditError = "Limiter level must be a whole number between -30 and 21.";
            HasEditError = true;
            return;
        }
        // The level is stored as invariant-culture text; for example, -5 becomes "-5".
        AddCommand(ScriptCommand.Simple("AGL_THRESHOLD", level.ToString(CultureInfo.InvariantCulture)));
    }

    private async Task AddFadeAsync()
    {
        EditError = null;
        HasEditError = false;
        var selected = SelectedCommand;
        // Uses the selected row, or the last row when nothing is selected; with an empty list and
        // no selection this is -1.
        var index = selected is not null ? Commands.IndexOf(selected) : Commands.Count - 1;
        // Any END row at or above the insertion point blocks the fade.
        for (int i = 0; i <= index && i < Commands.Count; i++)
        {
            if (Commands[i].Keyword == "END")
            {
                SetError("Nothing runs after \"End of script\". Select a step before it, then add.");
                return;
            }
        }

        var sound = GetTargetChannel();
        int? volume = null;
        // Walks upward from the insertion point to the nearest VOLUME row for this channel; volume
        // stays null if there is none.
        for (int i = Math.Min(index, Commands.Count - 1); i >= 0; i--)
        {
            var row = Commands[i];
            if (row is not null && row.Keyword == "VOLUME" && SameIdentifier(row, sound)
                && int.TryParse(row.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level))
            {
                volume = level;
                break;
            }
        }

        var (placement, playRow, playAt) = SolraNexPlacement.Find(Commands, index, sound);
        FadePlacement offered;
        // When the sound already plays here, no Play placement is offered.
        if (GetChannelAtPoint(sound).Playing)
        {
            offered = FadePlacement.None;
        }
        else
        {
            offered = placement switch
            {
                FadePlacement.PlayBelow => FadePlacement.PlayBelow,
                FadePlacement.CanAddPlay => FadePlacement.CanAddPlay,
                _ => FadePlacement.Unavailable,
            };
        }
        var pitch = SolraNexPlacement.PitchInEffect(Commands, index, sound);
        // The pitch ceiling is measured at the following Play row when the fade goes below it. For
        // example, with index 3 and the Play at 5, the limit is taken at 5.
        var pitchAt = placement == FadePlacement.PlayBelow && playRow is not null && Commands.IndexOf(playRow) >= 0
            ? Commands.IndexOf(playRow)
            : index;
        var maxPitch = PitchLimits.MaxAt(Commands, pitchAt, sound);

        var result = await _dialogService.ShowFadeDialogAsync(new FadeContext(
            sound, DescribeChannel(sound), volume, Commands.Count, placement, playAt, offered, pitch, maxPitch));
        // A null result or an empty step list counts as a cancel.
        if (result?.Steps is not { Count: > 0 })
        {
            return;
        }

        switch (result.Placement)
        {
            // This row is inserted just before the Play row without going through AddCommand, so
            // IsDirty is set here.
            case FadePlacement.PlayingAbove:
                if (result.RowBeforePlay is { } before && playRow is not null)
                {
                    var at = Commands.IndexOf(playRow);
                    if (at >= 0)
                    {
                        Commands.Insert(at, before);
                        IsDirty = true;
                    }
                }
                break;
            // The extra row goes through AddCommand, and then the Play row is selected before the
            // fade steps are added.
            case FadePlacement.PlayBelow:
                if (result.RowBeforePlay is { } belowRow && !AddCommand(belowRow))
                {
                    return;
                }
                if (playRow is not null && Commands.Contains(playRow))
                {
                    SelectedCommand = playRow;
                }
                break;
            case FadePlacement.AddedPlay:
                if (result.RowBeforePlay is { } addedRow && !AddCommand(addedRow))
                {
                    return;
                }
                break;
        }

        // Stops at the first step AddCommand refuses; rows added before it stay in the script.
        foreach (var step in result.Steps)
        {
            if (!AddCommand(step))
            {
                return;
            }
        }
    }

    [RelayCommand]
    private async Task AddPitchAsync()
    {
        EditError = null;
        HasEditError = false;
        var sound = GetTargetChannel();
        var label = DescribeChannel(sound);
        var selected = SelectedCommand;
        var index = selected is not null ? Commands.IndexOf(selected) : Commands.Count - 1;
        var placement = FadePlacement.None;
        ScriptCommand? playRow = null;
        var message = "Set the pitch for this sound.";
        // When the sound is already playing, placement stays None and the pitch is added at the
        // current point.
        if (!GetChannelAtPoint(sound).Playing)
        {
            (placement, playRow, _) = SolraNexPlacement.Find(Commands, index, sound);
            switch (placement)
            {
                case FadePlacement.PlayBelow:
                    message = "Set the pitch for " + label + ". It goes just after the Play that follows, because every Play resets the pitch.";
                    break;
                case FadePlacement.CanAddPlay:
                    message = $"Set the pitch for {label}. {label} isn't playing here, so a Play is added first: a pitch only works while the sound plays.";
                    break;
                default:
                    SetError("A pitch changes a sound while it plays. Add a Choose sound step for " + label + " first, then add the Pitch.");
                    return;
            }
        }

        // As in AddFadeAsync, the ceiling is checked at the following Play row when the pitch goes
        // below it.
        var pitchAt = placement == FadePlacement.PlayBelow && playRow is not null && Commands.IndexOf(playRow) >= 0
            ? Commands.IndexOf(playRow)
            : index;
        var maxPitch = PitchLimits.MaxAt(Commands, pitchAt, sound);
        // The lower-only note appears only when this point's ceiling is under PitchLimits.Max; the
        // dialog starts at 0.
        var picked = await _dialogService.ShowPitchDialogAsync(
            "Pitch", message, maxPitch < PitchLimits.Max ? PitchLimits.LowerOnlyNote(label) : null, PitchLimits.Min, maxPitch, 0, "Add");
        if (picked is not int value)
        {
            return;
        }

        // The picked value is checked again against the current ceiling, and the message depends
        // on whether that ceiling was lowered.
        if (value < PitchLimits.Min || value > maxPitch)
        {
            EditError = maxPitch < PitchLimits.Max
                ? "This sound is a .32b file, so its pitch must be from -10 to 0."
                : "Pitch must be a whole number between -10 and 10.";
            HasEditError = true;
            return;
        }

        switch (placement)
        {
            case FadePlacement.PlayBelow:
                if (playRow is not null && Commands.Contains(playRow))
                {
                    SelectedCommand = playRow;
                }
                break;
            case FadePlacement.CanAddPlay:
                // Room for both rows is checked before adding the Play, so a Play is never left
                // without its Pitch. For example, with one free step this fails.
                if (Commands.Count + 2 > SolraNexTimeline.MaxSteps)
                {
                    SetError($"A Play and a Pitch need 2 steps, and this script only has room for {SolraNexTimeline.MaxSteps - Commands.Count:N0} more.");
                    return;
                }
                if (!AddCommand(ScriptCommand.Play(sound)))
                {
                    return;
                }
                break;
        }

        // The result of AddCommand is not checked here.
        AddCommand(ScriptCommand.Pitch(sound, value));
    }

    /// <summary>
    /// Shows a choice dialog for a setting, rejects a value that TryGetAlreadySetMessage reports as
    /// already set, and otherwise adds the keyword with the chosen text.
    /// </summary>
    private async Task ApplySetting(string keyword, string title, string prompt, IReadOnlyList<string> choices)
    {
        var selected = await _dialogService.ShowChoiceDialogAsync(title, prompt, choices);
        // A null choice means the dialog was cancelled.
        if (selected is null)
        {
            return;
        }

        if (TryGetAlreadySetMessage(keyword, selected, out var error))
        {
            SetError(error);
            return;
        }

        AddCommand(ScriptCommand.Simple(keyword, selected));
    }
}
