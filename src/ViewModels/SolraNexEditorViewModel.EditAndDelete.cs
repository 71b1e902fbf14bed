/*
 * Re-edits the parameter of a script row that is already in the list, deletes the selected script
 * file from the connected unit, and waits one second while polling. EditSelectedCoreAsync picks a
 * dialog helper by keyword; each helper returns a new ScriptCommand or null. A null result, or one
 * whose RawLine matches the old row, leaves the script alone; otherwise the row is replaced and
 * then previewed. Bad input and file errors set EditError and HasEditError instead of throwing. A
 * delete holds an _operationGate lease, so it cannot overlap other unit operations, and then it
 * reloads the file list.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

public sealed partial class SolraNexEditorViewModel : ViewModelBase, IDisposable
{
    // --- Editing an existing row ------------------------------------------

    /// <summary>
    /// Re-prompts for an already-added row's parameter. Cancelling leaves the
    /// command exactly as it was.
    /// </summary>
    private async Task EditSelectedCoreAsync(ScriptCommand? selected)
    {
        // A row that is no longer in Commands is ignored, for example one that was selected before
        // the list changed.
        if (!IsEditableStep(selected) || selected == null || !Commands.Contains(selected))
        {
            return;
        }

        // Clears any message from an earlier attempt, so an old error does not stay on screen
        // after a good edit; the helpers may set it again.
        EditError = null;
        HasEditError = false;

        ScriptCommand? updated = null;
        switch (selected.Keyword)
        {
            case "WAIT_SECONDS":
            case "WAIT_MINUTES":
            case "WAIT_HOURS":
            {
                // Strips the prefix, so "WAIT_MINUTES" gives the kind "MINUTES".
                var kind = selected.Keyword["WAIT_".Length..];
                // If parsing fails, current stays 0, and 0 or less is passed as null, so the
                // dialog opens with no starting value.
                int.TryParse(selected.Identifier, out var current);
                var result = await _dialogService.ShowWaitDialogAsync(kind, current > 0 ? current : null, "Change");
                // The dialog returns its own kind, so an edit can change the keyword, for example
                // from seconds to minutes.
                updated = result is (var waitKind, var amount) ? ScriptCommand.Wait(waitKind, amount) : null;
                break;
            }
            case "VOLUME":
                // VOLUME keeps its number in Value. A row with no Identifier falls back to the
                // current SelectedChannel.
                updated = await EditNumberCommandAsync(selected, "Volume", "Set the volume for this sound (0-40; 0 is silent).", ScriptCommand.MinVolume, ScriptCommand.MaxVolume, "Volume must be a whole number between 0 and 40.", selected.Value, number => ScriptCommand.Volume(selected.Identifier ?? SelectedChannel, number));
                break;
            case "PITCH":
            {
                var pitchChannel = selected.Identifier ?? SelectedChannel;
                // The highest pitch allowed at this row's position for the channel. When it is
                // below PitchLimits.Max, the dialog shows a note that the pitch can only be
                // lowered.
                var limit = PitchLimits.MaxAt(Commands, Commands.IndexOf(selected), pitchChannel);
                int.TryParse(selected.Value, out var current);
                var result = await _dialogService.ShowPitchDialogAsync(
                    "Pitch",
                    $"Set the pitch for {DescribeChannel(pitchChannel)}.",
                    note: limit < PitchLimits.Max ? PitchLimits.LowerOnlyNote(DescribeChannel(pitchChannel)) : null,
                    min: PitchLimits.Min,
                    max: limit,
                    initial: Math.Clamp(current, PitchLimits.Min, limit),
                    confirmText: "Change");
                updated = result is { } semitones ? ScriptCommand.Pitch(pitchChannel, semitones) : null;
                break;
            }
            case "AGL_THRESHOLD":
                // Unlike VOLUME, AGL_THRESHOLD keeps its number in Identifier.
                updated = await EditNumberCommandAsync(selected, "Limiter Level", "Set the audio limiter level (-30 to 21).", -30, 21, "Limiter level must be a whole number between -30 and 21.", selected.Identifier, number => ScriptCommand.Simple("AGL_THRESHOLD", number.ToString()));
                break;
            case "LOOP":
                updated = await EditNumberCommandAsync(selected, "Repeat", "After playing once, repeat everything back to the start of the script how many more times? (1-100)", 1, 100, "Repeat count must be a whole number between 1 and 100.", selected.Identifier, ScriptCommand.Loop);
                break;
            case "SELECT_SOUND":
                updated = await PickDifferentSoundAsync(selected);
                break;
            default: // remaining choice-style commands
                updated = await EditChoiceCommandAsync(selected);
                break;
        }

        // Picking the same value again changes nothing, so there is no commit and no preview.
        if (updated == null || updated.RawLine == selected.RawLine)
        {
            return;
        }

        CommitCommandEditing(selected, updated, null);
        // The preview is started and its task discarded, so the edit does not wait for it to
        // finish.
        _ = PreviewStepAsync(updated);
    }

    /// <summary>
    /// Offers a choice-style command's options again, showing its current value.
    /// </summary>
    private async Task<ScriptCommand?> EditChoiceCommandAsync(ScriptCommand selected)
    {
        // A keyword with no catalog choice gives null, which turns the edit into a no-op.
        if (!ScriptCommandCatalog.TryGetChoice(selected.Keyword, out var title, out var options))
        {
            return null;
        }

        var current = selected.Identifier ?? string.Empty;
        var pick = await _dialogService.ShowChoiceDialogAsync(title, $"Currently: {current}. Pick a new value.", options);
        // A null pick means the dialog was cancelled.
        return pick == null ? null : ScriptCommand.Simple(selected.Keyword, pick);
    }

    /// <summary>
    /// Prompts for an integer-parameter command's new value in the Edit flow;
    /// shared by VOLUME/AGL_THRESHOLD/LOOP.
    /// </summary>
    private async Task<ScriptCommand?> EditNumberCommandAsync(ScriptCommand current, string title, string description, int min, int max, string validationMessage, string? currentValue, Func<int, ScriptCommand> make)
    {
        var input = await _dialogService.ShowTextInputAsync(title, description, "Change", currentValue);
        // Null or empty input counts as a cancel and raises no error. Input that is only
        // whitespace goes on to parsing, fails there and sets the error.
        if (string.IsNullOrEmpty(input))
        {
            return null;
        }

        // Surrounding spaces are trimmed and both bounds are inclusive: for LOOP, "100" is
        // accepted and "101" sets the error.
        if (!int.TryParse(input.Trim(), out var number) || number < min || number > max)
        {
            EditError = validationMessage;
            HasEditError = true;
            return null;
        }

        return make(number);
    }

    /// <summary>
    /// Picks a different sound for a SELECT_SOUND row. Cancelling the file
    /// dialog leaves the row untouched.
    /// </summary>
    private async Task<ScriptCommand?> PickDifferentSoundAsync(ScriptCommand selected)
    {
        // Copied to a local so that the same device is used across the awaits below.
        var device = _connectedDevice;
        if (device == null)
        {
            return null;
        }

        // Opens the picker in the folder of the row's current sound. If there is no value, the
        // path cannot be resolved, or the folder no longer exists, it opens in SoundsPath instead.
        var startDirectory = selected.Value == null ? null : device.ResolveScriptPath(selected.Value);
        startDirectory = startDirectory == null ? null : Path.GetDirectoryName(startDirectory);
        if (startDirectory == null || !Directory.Exists(startDirectory))
        {
            startDirectory = device.SoundsPath;
        }

        // Each compatible extension becomes a "*.ext" filter pattern.
        var picked = await _fileDialogService.PickFileAsync("Choose a different sound", startDirectory, AudioFormats.CompatibleExtensions.Select(ext => "*" + ext).ToList(), "Sound files");
        if (picked == null)
        {
            return null;
        }

        var scriptPath = device.ToScriptPath(picked);
        // A null script path is reported to the user as a file outside the unit's Sounds folder.
        if (scriptPath == null)
        {
            EditError = "That sound isn't inside your unit's Sounds folder. Pick one from the list.";
            HasEditError = true;
            return null;
        }

        return ScriptCommand.SelectSound(selected.Identifier ?? SelectedChannel, scriptPath);
    }

    // --- Deleting a script from the unit ----------------------------------

    /// <summary>
    /// Asks for confirmation and, if accepted, deletes the currently selected
    /// script file from the unit and selects its neighbour instead.
    /// </summary>
    private async Task DeleteSelectedCoreAsync()
    {
        // Needs both a connected device and a selected file.
        if (_connectedDevice is not { } device || SelectedFileName is not { } name)
        {
            return;
        }

        EditError = null;
        HasEditError = false;

        var confirm = await _dialogService.ShowConfirmAsync(
            "Delete Script",
            $"Delete \"{name}\" from your unit? This can't be undone." + (IsDirty ? " Your unsaved changes to it will be lost." : string.Empty),
            "Delete");
        if (!confirm)
        {
            return;
        }

        // The using declaration frees the gate when the method ends, on every early return as
        // well. A null lease means another operation holds the gate, and Reason names it when it
        // is set.
        using var deleteLease = _operationGate.TryAcquire("deleting a SolraNex script");
        if (deleteLease == null)
        {
            EditError = $"Please wait: {_operationGate.Reason ?? "another operation"} is using your unit. Try deleting again when it finishes.";
            HasEditError = true;
            return;
        }

        var path = Path.Combine(device.SolraNexPath, name);
        // The index is taken before the delete because reloading rebuilds the list.
        var removedIndex = SolraNexFileNames.IndexOf(name);
        try
        {
            // Task.Run moves the blocking File.Delete off the calling thread.
            await Task.Run(() => File.Delete(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            EditError = $"Couldn't delete \"{name}\". Check that your unit is still connected, then try again. ({ex.Message})";
            HasEditError = true;
            ErrorLog.Write("SolraNex delete failed", ex);
            return;
        }

        // Cleared before reloading, because the user confirmed that the unsaved edits are lost.
        IsDirty = false;
        LoadFromDevice(device);
        SelectedFileName = null;
        if (SolraNexFileNames.Count > 0 && removedIndex >= 0)
        {
            // Selects the file that now sits at the old index, or the new last file. Example:
            // removing index 3 of 4 leaves 3 files, and Min(3, 2) selects index 2.
            SelectedFileName = SolraNexFileNames[Math.Min(removedIndex, SolraNexFileNames.Count - 1)];
        }
    }

    // --- Polling wait -----------------------------------------------------

    /// <summary>
    /// Waits one second in 100 ms slices, polling before each slice.
    /// </summary>
    private async Task WaitOneSecondPollingAsync(CancellationToken cancellation)
    {
        // One second is ten 100 ms slices, so PollAsync runs ten times. The time PollAsync takes
        // is not subtracted, so the whole wait can last longer than one second.
        var remaining = TimeSpan.FromSeconds(1);
        var step = TimeSpan.FromMilliseconds(100);
        while (remaining > TimeSpan.Zero)
        {
            // Cancellation is checked here and inside Task.Delay, and either one ends the wait
            // with an exception.
            cancellation.ThrowIfCancellationRequested();
            await PollAsync(cancellation);
            // The last slice is cut short when less than one step remains.
            var slice = remaining < step ? remaining : step;
            await Task.Delay(slice, cancellation);
            remaining -= slice;
        }
    }
}
