/*
 * Manages SolraNex script files on the connected unit and starts previews from a chosen step.
 * Creating and renaming follow the same path: validate the typed name, add ".ph", reject a
 * case-insensitive duplicate, take a lease from the shared operation gate, change the file, then
 * reload the list and select the result. Problems with editing are reported through the
 * EditError/HasEditError pair, and preview problems through PreviewError/HasPreviewError. A
 * preview that starts after the first step first rebuilds the audio engine state from the earlier
 * steps, then runs the remaining ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

public sealed partial class SolraNexEditorViewModel : ViewModelBase, IDisposable
{
    private async Task NewScriptAsync()
    {
        // The device is copied into a local variable, so every step below, including those after
        // the await, uses the same unit.
        var unitDevice = _connectedDevice;
        if (unitDevice == null)
        {
            return;
        }

        EditError = null;
        HasEditError = false;
        string? typedName = await _dialogService.ShowTextInputAsync("New Script", "Name this SOLRANEX script.", "Create", maxLength: 32);
        // A null or empty result ends the method without showing an error.
        if (string.IsNullOrEmpty(typedName))
        {
            return;
        }
        if (NameValidator.HasDisallowedCharacters(typedName))
        {
            EditError = $"\"{typedName}\" has characters that aren't allowed.";
            HasEditError = true;
            return;
        }

        // For example, "Intro" becomes "Intro.ph", while "intro.PH" is kept as it is because the
        // suffix check ignores case.
        string fileName = typedName.EndsWith(".ph", StringComparison.OrdinalIgnoreCase) ? typedName : typedName + ".ph";
        // The duplicate check ignores case, so "INTRO.ph" clashes with an existing "intro.ph".
        if (SolraNexFileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase))
        {
            EditError = $"\"{fileName}\" already exists.";
            HasEditError = true;
            return;
        }

        // A null lease means another operation holds the gate, and Reason names it. A lease that
        // is acquired is released when the method returns.
        using var createLease = _operationGate.TryAcquire("creating a SolraNex script");
        if (createLease is null)
        {
            EditError = $"Please wait: {_operationGate.Reason ?? "another operation"} is using your unit. Try again when it finishes.";
            HasEditError = true;
            return;
        }

        try
        {
            // This call creates the script folder if it is missing, so the first script can be
            // made on a unit that has no folder yet.
            Directory.CreateDirectory(unitDevice.SolraNexPath);
            DeviceFlush.WriteAllText(Path.Combine(unitDevice.SolraNexPath, fileName), string.Empty, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            EditError = $"Couldn't create \"{fileName}\". Check that your unit is still connected, then try again. ({ex.Message})";
            HasEditError = true;
            return;
        }

        // The list is reloaded before the selection is set, so the new name is in the refreshed
        // list.
        LoadFromDevice(unitDevice);
        SelectedFileName = fileName;
    }

    /// <summary>
    /// Replays steps 0 to startIndex-1 as bookkeeping only. It tracks the last selected sound, the
    /// volume and the pitch for each slot, plus which slots are playing or paused, and then applies
    /// that state. For example, with SELECT_SOUND S1, PLAY S1, PAUSE S1 and startIndex 3, the
    /// method previews S1's selection, plays S1 and then pauses it.
    /// </summary>
    private async Task ApplyScriptStartStateAsync(List<ScriptCommand> commands, int startIndex, CancellationToken cancellationToken)
    {
        var selected = new Dictionary<string, ScriptCommand>();
        var selectedVolume = new Dictionary<string, int>();
        var selectedPitch = new Dictionary<string, int>();
        var playing = new HashSet<string>();
        var paused = new HashSet<string>();

        // Both bounds are checked, so a startIndex past the end simply scans every command.
        for (int i = 0; i < startIndex && i < commands.Count; i++)
        {
            ScriptCommand cmd = commands[i];
            if (cmd.Keyword == "END")
            {
                break;
            }
            // RESET only zeroes the pitch of S1 and S2. It does not change which slots are
            // playing.
            if (cmd.Keyword == "RESET")
            {
                selectedPitch["S1"] = 0;
                selectedPitch["S2"] = 0;
                continue;
            }
            string? slot = cmd.Identifier;
            if (slot is null)
            {
                continue;
            }
            switch (cmd.Keyword)
            {
                case "SELECT_SOUND":
                    // A newer selection replaces the older one, and the slot stops counting as
                    // playing. Its paused mark is left as it was.
                    selected[slot] = cmd;
                    playing.Remove(slot);
                    break;
                // VOLUME or PITCH with a value that is not a number matches no case and is
                // ignored.
                case "VOLUME" when int.TryParse(cmd.Value, out int volume):
                    selectedVolume[slot] = volume;
                    break;
                case "PITCH" when int.TryParse(cmd.Value, out int pitch):
                    selectedPitch[slot] = pitch;
                    break;
                case "PLAY":
                    playing.Add(slot);
                    // PLAY resets pitch, so only a PITCH that comes after the slot's last PLAY
                    // takes effect.
                    selectedPitch[slot] = 0;
                    break;
                case "STOP":
                    playing.Remove(slot);
                    paused.Remove(slot);
                    break;
                case "PAUSE":
                    paused.Add(slot);
                    break;
                case "RESUME":
                    // RESUME marks the slot as playing even if it was never paused.
                    paused.Remove(slot);
                    playing.Add(slot);
                    break;
            }
        }

        // Selections are previewed in ordinal order of their Value, so the order does not depend
        // on the dictionary.
        foreach (ScriptCommand cmd in selected.Values.OrderBy(static command => command.Value, StringComparer.Ordinal))
        {
            await PreviewStepAsync(cmd, cancellationToken);
        }
        foreach ((string slot, int volume) in selectedVolume)
        {
            _audioEngine.SetVolume(slot, volume);
        }
        // Slots start in ordinal name order. Pitch is set after Play, and only when it is not
        // zero.
        foreach (string slot in playing.OrderBy(static name => name, StringComparer.Ordinal))
        {
            _audioEngine.Play(slot);
            if (selectedPitch.TryGetValue(slot, out int pitch) && pitch != 0)
            {
                _audioEngine.SetPitch(slot, pitch);
            }
        }
        // Pauses run after every Play, so a slot that is both playing and paused is started and
        // then paused.
        foreach (string slot in paused)
        {
            _audioEngine.Pause(slot);
        }

        // The step number shown counts from one: startIndex 4 shows "step 5".
        PreviewStatus = $"Starting at step {startIndex + 1}." + (playing.Count > 0
            ? " Sounds that would already be playing start from their beginning."
            : string.Empty);
    }

    private async Task RemoveAllStepsAsync()
    {
        if (Commands.Count == 0)
        {
            return;
        }
        int stepCount = Commands.Count;

        // N0 adds group separators, and the plural "s" is dropped for one step, as in "Remove all
        // 1 step" or "Remove all 1,200 steps".
        string removeAllPrompt =
            $"Remove all {stepCount:N0} step{(stepCount == 1 ? string.Empty : "s")} from this script? " +
            $"Nothing changes on your unit until you save.";
        bool removeConfirmed = await _dialogService.ShowConfirmAsync("Remove All Steps", removeAllPrompt, "Remove All");
        // CanEditScript is checked again after the dialog, because the editing state can change
        // while the dialog is open.
        if (!removeConfirmed || !CanEditScript())
        {
            return;
        }

        // Only the in-memory steps are cleared. IsDirty marks the script as unsaved until it is
        // saved to the unit.
        Commands.Clear();
        SelectedCommand = null;
        HasNoCommands = true;
        IsDirty = true;
        EditError = null;
        HasEditError = false;
        NotifyCommandStatesChanged();
    }

    private async Task RenameScriptAsync()
    {
        var unitDevice = _connectedDevice;
        if (unitDevice == null)
        {
            return;
        }
        string? oldFileName = SelectedFileName;
        if (oldFileName == null)
        {
            return;
        }

        EditError = null;
        HasEditError = false;
        // A script with unsaved changes can't be renamed, because its edits would be tied to the
        // old file name.
        if (IsDirty)
        {
            EditError = "Save your changes to this script before renaming it.";
            HasEditError = true;
            return;
        }

        string oldBaseName = Path.GetFileNameWithoutExtension(oldFileName);
        string? typedName = await _dialogService.ShowTextInputAsync("Rename Script", $"New name for \"{oldBaseName}\".", "Rename", oldBaseName, maxLength: 32);
        if (string.IsNullOrEmpty(typedName))
        {
            return;
        }
        if (NameValidator.HasDisallowedCharacters(typedName))
        {
            EditError = $"\"{typedName}\" has characters that aren't allowed.";
            HasEditError = true;
            return;
        }

        string newFileName = typedName.EndsWith(".ph", StringComparison.OrdinalIgnoreCase) ? typedName : typedName + ".ph";
        // This comparison is case-sensitive, so a name that only changes letter case goes on to
        // the duplicate check, which skips the script being renamed.
        if (string.Equals(newFileName, oldFileName, StringComparison.Ordinal))
        {
            return;
        }
        // Renaming "a.ph" to "A.ph" passes this check, because the script being renamed is
        // skipped. It fails only if some other file matches the new name when case is ignored.
        if (SolraNexFileNames.Any(existingName => !string.Equals(existingName, oldFileName, StringComparison.OrdinalIgnoreCase) && string.Equals(existingName, newFileName, StringComparison.OrdinalIgnoreCase)))
        {
            EditError = $"\"{newFileName}\" already exists.";
            HasEditError = true;
            return;
        }

        using var renameLease = _operationGate.TryAcquire("renaming a SolraNex script");
        if (renameLease is null)
        {
            EditError = $"Please wait: {_operationGate.Reason ?? "another operation"} is using your unit. Try renaming again when it finishes.";
            HasEditError = true;
            return;
        }

        string oldFilePath = Path.Combine(unitDevice.SolraNexPath, oldFileName);
        string newFilePath = Path.Combine(unitDevice.SolraNexPath, newFileName);
        try
        {
            // The move runs on a worker thread through Task.Run.
            await Task.Run(() => DeviceFlush.MoveAndFlush(oldFilePath, newFilePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            EditError = $"Couldn't rename \"{oldFileName}\". Check that your unit is still connected, then try again. ({ex.Message})";
            HasEditError = true;
            ErrorLog.Write("SolraNex rename failed", ex);
            // The list is reloaded on failure too, so it shows whatever the unit now holds.
            LoadFromDevice(unitDevice);
            return;
        }

        LoadFromDevice(unitDevice);
        SelectedFileName = newFileName;
    }

    internal async Task PreviewFromStepAsync(int startIndex)
    {
        PreviewError = null;
        HasPreviewError = false;
        PreviewStatus = null;
        _audioEngine.StopAll();
        // The token source is kept in a field while the preview runs, and the finally block
        // disposes it and clears it.
        _previewCancellation = new CancellationTokenSource();
        IsPreviewRunning = true;
        IsPreviewPaused = false;

        try
        {
            // The preview works on a copy, so changes to Commands during playback don't change the
            // steps it walks through.
            List<ScriptCommand> previewSteps = Commands.ToList();
            // Starting at step 0 has no earlier state to rebuild.
            if (startIndex > 0)
            {
                await ApplyScriptStartStateAsync(previewSteps, startIndex, _previewCancellation.Token);
            }
            // Runs from startIndex up to the last step. Any sounds from the rebuilt state are
            // already playing when it begins.
            await RunPreviewAsync(previewSteps, startIndex, previewSteps.Count, _previewCancellation.Token);
            _audioEngine.StopAll();
            PreviewStatus = "Finished.";
        }
        catch (OperationCanceledException)
        {
            // Cancelling counts as a normal stop, not an error.
            _audioEngine.StopAll();
            PreviewStatus = "Stopped.";
        }
        catch (Exception ex)
        {
            // Any other failure stops all audio and shows its message as a preview error.
            _audioEngine.StopAll();
            PreviewError = "The preview stopped because of a problem playing the sounds. (" + ex.Message + ")";
            HasPreviewError = true;
        }
        finally
        {
            // Every way out of the preview clears the running and paused flags and the highlighted
            // step.
            IsPreviewRunning = false;
            IsPreviewPaused = false;
            SetPreviewedCommand(null);
            _previewCancellation?.Dispose();
            _previewCancellation = null;
        }
    }
}
