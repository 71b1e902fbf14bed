/*
 * Script-editor commands that append steps to a script, edit the step list, drive a preview and
 * move connection events onto the UI thread. Most setting commands only pass a keyword, a title, a
 * prompt and a choice list to ApplySetting. TryGetAlreadySetMessage and AddPitchChange replay the
 * steps up to "this point" to work out the state in effect there. "This point" is the selected
 * step, or the last step when nothing is selected. Commands and SelectedCommand are the shared
 * state every command reads or changes. Preview commands toggle the pause flag alongside the audio
 * engine, and stopping cancels the running preview's token.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

public sealed partial class SolraNexEditorViewModel : ViewModelBase, IDisposable
{
    // ------------------------------------------------------------------
    // Script
    // ------------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private void ResumeChannel()
    {
        // A Resume only makes sense if the selected channel is paused at the selected point, so
        // the step is refused with an error instead of being added.
        if (!GetChannelAtPoint(SelectedChannel).Paused)
        {
            string channelName = DescribeChannel(SelectedChannel);
            // Upper-cases the first character of the channel description and keeps the rest as is,
            // so a description "left channel" yields "Left channel isn't paused…".
            SetError($"{char.ToUpperInvariant(channelName[0])}{channelName.Substring(1, channelName.Length - 1)} isn't paused at this point, so there is nothing to resume. Add a Pause first.");
            return;
        }
        AddCommand(ScriptCommand.Resume(SelectedChannel));
    }

    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private void EndScript() => AddCommand(ScriptCommand.End());

    /// <summary>
    /// Picks the channel that channel-specific steps act on.
    /// </summary>
    private string GetTargetChannel()
    {
        // A selected command on S1 or S2 identifies its channel; otherwise the editor's
        // selected channel is used.
        string? selectedIdentifier = SelectedCommand?.Identifier;
        if (selectedIdentifier is "S1" or "S2")
        {
            return SelectedCommand!.Identifier;
        }

        return SelectedChannel;
    }

    /// <summary>True when an on/off setting already has the given value at the selected step.</summary>
    private bool TryGetAlreadySetMessage(string keyword, string setting, out string message)
    {
        // Assigned up front so the out parameter holds an empty string on every false return.
        message = string.Empty;
        // Only settings whose catalog choice list is the very same OffOn instance are checked,
        // because ReferenceEquals compares identity, not contents; any other setting, or an
        // unknown keyword, returns false.
        if (!ScriptCommandCatalog.TryGetChoice(keyword, out string name, out IReadOnlyList<string> choices) ||
            !ReferenceEquals(choices, ScriptCommandCatalog.OffOn))
            return false;

        // Keywords that map to the same state key share one state, so any such step updates the
        // tracked value.
        string stateKey = ScriptCommandCatalog.StateKey(keyword);
        // The value before any step is the catalog's reset default, or null when it has none.
        string? current = ScriptCommandCatalog.TryGetResetDefault(keyword, out string? resetDefault) ? resetDefault : null;
        // With no selection the whole script is replayed. With an empty list the index is -1 and
        // the loop below doesn't run.
        int selectedCommandIndex = SelectedCommand is null
                                       ? Commands.Count - 1
                                       : Commands.IndexOf(SelectedCommand);

        // Inclusive of the selected step, so a step that sets the value at the selection counts.
        for (int i = 0 ; i <= selectedCommandIndex && i < Commands.Count ; i++)
        {
            ScriptCommand command = Commands[i];
            // A RESET step puts the setting back to its reset default, discarding earlier steps.
            if (command.Keyword == "RESET")
                current = ScriptCommandCatalog.TryGetResetDefault(keyword, out resetDefault) ? resetDefault : null;
            else if (ScriptCommandCatalog.StateKey(command.Keyword) == stateKey)
                current = command.Identifier?.ToUpperInvariant();
        }

        // Case-insensitive, so a tracked "ON" matches a setting "on". A null current value (no
        // default and no step) never matches.
        if (string.Equals(current, setting, StringComparison.OrdinalIgnoreCase))
        {
            // For name "Volume Override" and setting "ON" this reads "Volume Override is already
            // on at this point, …".
            message = name + " is already " + setting.ToLowerInvariant() +
                      " at this point, so this step would change nothing. Pick the other setting, or select a different step.";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Each setting command passes its keyword, dialog title, prompt and choices to ApplySetting.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private async Task SetAudioMode() =>
        await ApplySetting("MONO_STEREO_MODE", "Audio Mode", "Choose the audio mode.",
                           ["MONO", "STEREO", "SEP_MONO"]);

    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private async Task SetMotionSpeed() =>
        await ApplySetting("ADVX360_SPEED", $"{MotionName} Speed", $"Choose the {MotionName} speed.",
                           ["SLOW", "SLOW-MED", "MED", "MED-FAST", "FAST"]);

    /// <summary>
    /// The keyword comes from the connected device's remote settings when present; otherwise it
    /// falls back to ADVX360_ON_OFF.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private async Task SetMotionOnOff() =>
        await ApplySetting(_connectedDevice?.Profile.RemoteSettings?.MotionKeyword ?? "ADVX360_ON_OFF", MotionName,
                           $"Turn {MotionName} on or off.", ["OFF", "ON"]);

    /// <summary>
    /// Labels built from MotionName, so they follow whatever name that property gives.
    /// </summary>
    public string MotionSpeedButtonText => $"{MotionName} Speed…";
    public string MotionOnOffRemoteText => $"{MotionName} on/off…";
    public string MotionSpeedRemoteText => $"{MotionName} speed…";

    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private async Task SetVolumeOverride() =>
        await ApplySetting("VOL_OVERRIDE", "Volume Override", "Turn volume override on or off.", ["OFF", "ON"]);

    /// <summary>
    /// The dialog title reuses the button text without its trailing ellipsis.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private async Task SetBottomSpeaker() =>
        await ApplySetting("SPKR_BOTTOM_ON_OFF", BottomSpeakerButtonText.TrimEnd('…'),
                           $"Turn the {BottomSpeakerName.ToLowerInvariant()} on or off.", ["OFF", "ON"]);

    /// <summary>
    /// ToTitleCase with the invariant culture capitalises the first letter of each word in
    /// BottomSpeakerName.
    /// </summary>
    public string BottomSpeakerButtonText => $"{CultureInfo.InvariantCulture.TextInfo.ToTitleCase(BottomSpeakerName)}…";
    public string BottomSpeakerRemoteText => $"{BottomSpeakerName}…";

    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private async Task SetExternalJack() =>
        await ApplySetting("EXT_JACK_ON_OFF", "External Jack", "Turn the external jack on or off.", ["OFF", "ON"]);

    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private async Task SetAuxMode() =>
        await ApplySetting("AUX_MODE", "Aux Mode", "Choose the aux jack's mode.", ["MOMENTARY", "LATCHED"]);

    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private async Task PressAux() =>
        await ApplySetting("AUX_PRESS", "Aux Press", "Press the aux jack.", ["MOMENTARY", "LATCHED"]);

    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private async Task SetDecoy1OnOff() =>
        await ApplySetting("DECOY_1_ON_OFF", "Decoy 1", "Turn Decoy 1 on or off.", ["OFF", "ON"]);

    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private async Task SetDecoy2OnOff() =>
        await ApplySetting("DECOY_2_ON_OFF", "Decoy 2", "Turn Decoy 2 on or off.", ["OFF", "ON"]);

    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private async Task SetAudioLimiter() =>
        await ApplySetting("AUDIO_LIM_ON_OFF", "Audio Limiter", "Turn the audio limiter on or off.", ["OFF", "ON"]);

    /// <summary>
    /// Decoy light and speed steps are enabled only when a script is active and
    /// SupportsDecoyLedAndSpeed is true.
    /// </summary>
    private bool CanUseDecoyLedAndSpeed() => HasActiveScript() && SupportsDecoyLedAndSpeed;

    [RelayCommand(CanExecute = nameof(CanUseDecoyLedAndSpeed))]
    private async Task SetDecoy1Light() =>
        await ApplySetting("DECOY_1_LED_ENABLE", "Decoy 1 Light", "Turn Decoy 1's light on or off.", ["OFF", "ON"]);

    [RelayCommand(CanExecute = nameof(CanUseDecoyLedAndSpeed))]
    private async Task SetDecoy2Light() =>
        await ApplySetting("DECOY_2_LED_ENABLE", "Decoy 2 Light", "Turn Decoy 2's light on or off.", ["OFF", "ON"]);

    [RelayCommand(CanExecute = nameof(CanUseDecoyLedAndSpeed))]
    private async Task SetDecoy1Speed() =>
        await ApplySetting("DECOY_1_SPEED", "Decoy 1 Speed", "Choose Decoy 1's speed.",
                           DecoySpeedNames);

    [RelayCommand(CanExecute = nameof(CanUseDecoyLedAndSpeed))]
    private async Task SetDecoy2Speed() =>
        await ApplySetting("DECOY_2_SPEED", "Decoy 2 Speed", "Choose Decoy 2's speed.",
                           DecoySpeedNames);

    /// <summary>
    /// The per-speaker commands below also require SupportsIndividualSpeakers.
    /// </summary>
    private bool CanUseIndividualSpeakers() => HasActiveScript() && SupportsIndividualSpeakers;

    [RelayCommand(CanExecute = nameof(CanUseIndividualSpeakers))]
    private async Task SetFrontTweeter() =>
        await ApplySetting("SPKR1_TWTR_ON_OFF", "Front Tweeter", "Turn the front tweeter on or off.", ["OFF", "ON"]);

    [RelayCommand(CanExecute = nameof(CanUseIndividualSpeakers))]
    private async Task SetFrontHorn() =>
        await ApplySetting("SPKR1_HORN_ON_OFF", "Front Horn", "Turn the front horn on or off.", ["OFF", "ON"]);

    [RelayCommand(CanExecute = nameof(CanUseIndividualSpeakers))]
    private async Task SetFrontSpeaker() =>
        await ApplySetting("SPKR1_ON_OFF", "Front Speaker", "Turn the front speaker on or off.", ["OFF", "ON"]);

    [RelayCommand(CanExecute = nameof(CanUseIndividualSpeakers))]
    private async Task SetLeftTweeter() =>
        await ApplySetting("SPKR2_TWTR_ON_OFF", "Left Tweeter", "Turn the left tweeter on or off.", ["OFF", "ON"]);

    [RelayCommand(CanExecute = nameof(CanUseIndividualSpeakers))]
    private async Task SetLeftHorn() =>
        await ApplySetting("SPKR2_HORN_ON_OFF", "Left Horn", "Turn the left horn on or off.", ["OFF", "ON"]);

    [RelayCommand(CanExecute = nameof(CanUseIndividualSpeakers))]
    private async Task SetLeftSpeaker() =>
        await ApplySetting("SPKR2_ON_OFF", "Left Speaker", "Turn the left speaker on or off.", ["OFF", "ON"]);

    [RelayCommand(CanExecute = nameof(CanUseIndividualSpeakers))]
    private async Task SetRightTweeter() =>
        await ApplySetting("SPKR3_TWTR_ON_OFF", "Right Tweeter", "Turn the right tweeter on or off.", ["OFF", "ON"]);

    [RelayCommand(CanExecute = nameof(CanUseIndividualSpeakers))]
    private async Task SetRightHorn() =>
        await ApplySetting("SPKR3_HORN_ON_OFF", "Right Horn", "Turn the right horn on or off.", ["OFF", "ON"]);

    [RelayCommand(CanExecute = nameof(CanUseIndividualSpeakers))]
    private async Task SetRightSpeaker() =>
        await ApplySetting("SPKR3_ON_OFF", "Right Speaker", "Turn the right speaker on or off.", ["OFF", "ON"]);

    /// <summary>
    /// Adds a pitch step that changes the channel's pitch by <paramref name="change"/>, adding or
    /// selecting a Play first when the channel has no sound yet. Returns an error message, or null.
    /// </summary>
    internal string? AddPitchChange(string channel, int change)
    {
        // Step capacity of a script, used to refuse a Play plus Pitch pair that won't fit.
        const int maxSteps = SolraNexTimeline.MaxSteps;

        string channelName = DescribeChannel(channel);
        // Same rule as elsewhere: the selected step, or the last step when nothing is selected.
        int selectedCommandIndex = SelectedCommand is null
                                       ? Commands.Count - 1
                                       : Commands.IndexOf(SelectedCommand);

        // A channel with no sound at this point starts from pitch 0; otherwise the pitch in effect
        // at the selected step is the base.
        bool hasSound = GetChannelAtPoint(channel).HasSound;
        int currentPitch = hasSound ? SolraNexPlacement.PitchInEffect(Commands, selectedCommandIndex, channel) : 0;
        // The maximum pitch is normally taken at the selected step.
        int limitIndex = selectedCommandIndex;
        if (!hasSound)
        {
            // If a Play for this channel lies below and is still in the list, the maximum is
            // measured at that Play instead, since that is where the sound starts.
            var (placement, playCommand, _) = SolraNexPlacement.Find(Commands, selectedCommandIndex, channel);
            if (placement == FadePlacement.PlayBelow && playCommand is not null && Commands.IndexOf(playCommand) >= 0)
                limitIndex = Commands.IndexOf(playCommand);
        }

        // Example: current pitch 4, change +3, maxPitch 5 gives newPitch 5. A change of -2 from
        // PitchLimits.Min stays at Min.
        int maxPitch = PitchLimits.MaxAt(Commands, limitIndex, channel);
        int newPitch = Math.Clamp(currentPitch + change, PitchLimits.Min, maxPitch);
        // An unchanged pitch means the base is already at the limit in the direction of change, so
        // no step is added.
        if (newPitch == currentPitch)
            return PitchLimits.AtLimitMessage(channelName, change, maxPitch);

        // A pitch needs a sound. Reuse a Play below, add one, or explain why neither is possible.
        if (!hasSound)
        {
            var (placement, playCommand, _) = SolraNexPlacement.Find(Commands, selectedCommandIndex, channel);
            if (placement == FadePlacement.PlayBelow && playCommand is not null && Commands.Contains(playCommand))
            {
                // The existing Play becomes the selected step before the pitch is added.
                SelectedCommand = playCommand;
            }
            else if (placement == FadePlacement.CanAddPlay)
            {
                // Both steps must fit, so the script never gets a Play without its Pitch. With one
                // slot left this returns "…only has room for 1 more."
                if (Commands.Count + 2 > maxSteps)
                    return $"A Play and a Pitch need 2 steps, and this script only has room for {maxSteps - Commands.Count:N0} more.";
                // EditError carries AddCommand's reason when it set one; otherwise a generic
                // message is returned.
                if (!AddCommand(ScriptCommand.Play(channel)))
                    return EditError ?? "Couldn't add the Play.";
            }
            else
            {
                return "A pitch changes a sound while it plays. Pick a sound for " + channelName +
                       " first (Play/Select), then change its pitch.";
            }
        }

        // Null is returned only after the pitch step was added.
        if (!AddCommand(ScriptCommand.Pitch(channel, newPitch)))
            return EditError ?? "Couldn't add the pitch.";
        return null;
    }

    [RelayCommand(CanExecute = nameof(HasActiveScript))]
    private void ResetScript() => AddCommand(ScriptCommand.Reset());

    private bool CanRemoveSelected() => HasActiveScript() && SelectedCommand is not null;

    [RelayCommand(CanExecute = nameof(CanRemoveSelected))]
    private void RemoveSelectedCommand()
    {
        ScriptCommand? command = SelectedCommand;
        if (command is null) return;

        // Example: removing index 4 of five steps leaves four, and selection moves to index Min(4,
        // 3) = 3, the new last step; otherwise it moves to the step that took the removed one's
        // place.
        int index = Commands.IndexOf(command);
        Commands.Remove(command);
        SelectedCommand = Commands.Count == 0
                              ? null
                              : Commands[Math.Min(index , Commands.Count - 1)];
        // Kept in step with the list because CanSaveScript reads HasNoCommands.
        HasNoCommands = Commands.Count == 0;
        IsDirty = true;
    }

    /// <summary>
    /// Clearing all steps is blocked while recording.
    /// </summary>
    private bool CanRemoveAll() => HasActiveScript() && !IsRecording && Commands.Count > 0;

    /// <summary>
    /// The first step can't move up; CanMoveCommandDown mirrors this for the last step.
    /// </summary>
    private bool CanMoveCommandUp() => HasActiveScript() && SelectedCommand is not null && Commands.IndexOf(SelectedCommand) > 0;

    [RelayCommand(CanExecute = nameof(CanMoveCommandUp))]
    private void MoveCommandUp()
    {
        ScriptCommand? command = SelectedCommand;
        if (command is null) return;

        int index = Commands.IndexOf(command);
        // Swaps the step with its neighbour above; the CanExecute guard ensures index is at least
        // 1.
        Commands.Move(index , index - 1);
        // The moved step stays selected so repeated moves keep acting on it.
        SelectAndRefresh(command);
        IsDirty = true;
        // Called after the move because the up/down guards depend on the step's new index.
        NotifyCommandStatesChanged();
    }

    private bool CanMoveCommandDown() => HasActiveScript() && SelectedCommand is not null &&
                                         Commands.IndexOf(SelectedCommand) < Commands.Count - 1;

    [RelayCommand(CanExecute = nameof(CanMoveCommandDown))]
    private void MoveCommandDown()
    {
        ScriptCommand? command = SelectedCommand;
        if (command is null) return;

        int index = Commands.IndexOf(command);
        Commands.Move(index , index + 1);
        SelectAndRefresh(command);
        IsDirty = true;
        NotifyCommandStatesChanged();
    }

    /// <summary>
    /// Selects the moved command now, and again once the UI thread has handled the move.
    /// </summary>
    private void SelectAndRefresh(ScriptCommand command)
    {
        // Selects the step at once; the posted assignment below runs later on the UI thread and
        // selects it again.
        SelectedCommand = command;
        Avalonia.Threading.Dispatcher.UIThread.Post(() => SelectedCommand = command);
    }

    private bool CanEditScript() => HasActiveScript();

    /// <summary>
    /// Saving is blocked for an empty script or while recording.
    /// </summary>
    private bool CanSaveScript() => HasActiveScript() && !HasNoCommands && !IsRecording;

    // ------------------------------------------------------------------
    // Preview
    // ------------------------------------------------------------------

    /// <summary>Index of the selected step, or -1 when no step is selected.</summary>
    private int GetSelectedIndex() => SelectedCommand is null ? -1 : Commands.IndexOf(SelectedCommand);

    /// <summary>
    /// Preview from here is offered only past the first step, and not while a preview runs.
    /// Starting at step 0 is the plain Preview.
    /// </summary>
    private bool CanPreviewFromHere() => CanStartPreview() && GetSelectedIndex() > 0;

    /// <summary>
    /// Only offered when a step is selected and the script doesn't start at its first step;
    /// plays from the selected step with the volumes and sounds set up the way the earlier steps
    /// would have left them.
    /// </summary>
    public bool ShowPreviewFromHere => CanPreviewFromHere();

    /// <summary>The plain Preview button, for when "from here" isn't available.</summary>
    public bool ShowPlainPreview => !IsPreviewRunning && !CanPreviewFromHere();

    /// <summary>
    /// Shows the 1-based step number, so a selected index of 2 reads "step 3".
    /// </summary>
    public string PreviewFromHereTip =>
        $"Play the script from step {GetSelectedIndex() + 1}, with the sounds, volumes and pitch set up the way the earlier steps would have left them";

    /// <summary>
    /// All three properties derive from the selection and the preview state, so they are raised
    /// together.
    /// </summary>
    private void RaisePreviewPropertiesChanged()
    {
        OnPropertyChanged(nameof(ShowPreviewFromHere));
        OnPropertyChanged(nameof(ShowPlainPreview));
        OnPropertyChanged(nameof(PreviewFromHereTip));
    }

    /// <summary>
    /// A plain preview always starts from the first step, index 0.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartPreview))]
    private Task StartPreview() => PreviewFromStepAsync(0);

    [RelayCommand(CanExecute = nameof(CanPreviewFromHere))]
    private Task StartPreviewFromHere() => PreviewFromStepAsync(GetSelectedIndex());

    private bool CanPausePreview() => IsPreviewRunning && !IsPreviewPaused;

    [RelayCommand(CanExecute = nameof(CanPausePreview))]
    private void PausePreview()
    {
        // The flag is set before the engine pauses, which switches the enabled command from Pause
        // to Resume.
        IsPreviewPaused = true;
        _audioEngine.PauseAllForPreviewPause();
    }

    private bool CanResumePreview() => IsPreviewRunning && IsPreviewPaused;

    [RelayCommand(CanExecute = nameof(CanResumePreview))]
    private void ResumePreview()
    {
        // Clears the flag that CanResumePreview and CanPausePreview read, then resumes the audio.
        IsPreviewPaused = false;
        _audioEngine.ResumeAllForPreviewPause();
    }

    private bool CanStopPreview() => IsPreviewRunning;

    /// <summary>
    /// With no preview started, _previewCancellation is null and this does nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStopPreview))]
    private void StopPreview() => _previewCancellation?.Cancel();

    // ------------------------------------------------------------------
    // Connection
    // ------------------------------------------------------------------

    private void OnSoundsInvalidated(object? sender , EventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(Remote.InvalidateSounds);

    /// <summary>
    /// Post queues SetDevice on the UI thread rather than running it within the event's own call,
    /// as OnSoundsInvalidated does for its handler.
    /// </summary>
    private void OnDeviceConnected(object? sender , DeviceConnectedEventArgs e) => Avalonia.Threading.Dispatcher.UIThread.Post(() => SetDevice(e.Device));
}
