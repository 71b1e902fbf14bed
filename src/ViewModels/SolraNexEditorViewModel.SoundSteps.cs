/*
 * Handles the sound-related edits to the script held in Commands: choosing a sound file, adding a
 * volume step, adding wait steps that fill out a Play, analyzing the script, and matching sound
 * references to files that have moved on the connected unit. Each handler copies _connectedDevice
 * into a local, so the same device is used on both sides of every await. Positions that were found
 * before a dialog opened are checked again afterwards, because Commands can change while the
 * dialog is open. Problems are shown through EditError/HasEditError or SetError, and missing files
 * through UnresolvedSoundFilesWarning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

public sealed partial class SolraNexEditorViewModel : ViewModelBase, IDisposable
{
    private async Task AddSoundAsync()
    {
        ConnectedDevice device = _connectedDevice;
        if (device == null)
        {
            return;
        }
        // The old error is cleared before the picker opens, so a cancelled pick leaves no stale
        // message.
        EditError = null;
        HasEditError = false;
        string soundPath = await _fileDialogService.PickFileAsync("Select a sound", device.SoundsPath, AudioFormats.CompatibleExtensions.ToList(), "Sound files");
        if (soundPath == null)
        {
            return;
        }
        // A null result means the picked file has no script path on this device, which the message
        // treats as a file outside the Sounds folder.
        string scriptPath = device.ToScriptPath(soundPath);
        if (scriptPath == null)
        {
            EditError = "That sound isn't inside your unit's Sounds folder. Pick one from the list.";
            HasEditError = true;
            return;
        }
        // The new Choose sound step targets SelectedChannel, and RefreshSoundInfo runs after the
        // step is added so its sound details are filled in.
        ScriptCommand scriptCommand = ScriptCommand.SelectSound(SelectedChannel, scriptPath);
        AddCommand(scriptCommand);
        RefreshSoundInfo(scriptCommand);
    }

    private async Task AddVolumeAsync()
    {
        EditError = null;
        HasEditError = false;
        string channel = GetTargetChannel();
        string channelName = DescribeChannel(channel);
        ScriptCommand selectedCommand = SelectedCommand;
        // With nothing selected, the search starts from the last step; if the list is empty, index
        // is -1.
        int index = selectedCommand != null ? Commands.IndexOf(selectedCommand) : Commands.Count - 1;
        // The kind of spot decides the prompt and the edit: insert the volume just before a Play,
        // replace the volume already sitting there, or add the volume at the current position.
        SolraNexPlacement.VolumeSpot spot = SolraNexPlacement.FindVolumeSpot(Commands, index, channel);
        string prompt;
        if (spot.Kind == SolraNexPlacement.VolumeSpotKind.BeforePlay)
        {
            prompt = "Set the volume for " + channelName + " (0-40; 0 is silent). It goes just before the Play, so the sound starts at this volume.";
        }
        else if (spot.Kind == SolraNexPlacement.VolumeSpotKind.ReplaceBeforePlay)
        {
            prompt = "Set the volume for " + channelName + " (0-40; 0 is silent). It replaces the volume already set just before the Play.";
        }
        else
        {
            prompt = "Set the volume from this point on (0-40; 0 is silent).";
        }
        string input = await _dialogService.ShowTextInputAsync("Volume", prompt, "Add");
        // A null or empty answer means the dialog was cancelled, so nothing is changed and no
        // error is shown.
        if (string.IsNullOrEmpty(input))
        {
            return;
        }
        // Input is trimmed, so " 25 " is accepted, while "41" or "-1" fails the
        // MinVolume..MaxVolume check.
        if (!int.TryParse(input.Trim(), out int result) || result < ScriptCommand.MinVolume || result > ScriptCommand.MaxVolume)
        {
            EditError = "Volume must be a whole number between 0 and 40.";
            HasEditError = true;
            return;
        }
        ScriptCommand volume = ScriptCommand.Volume(channel, result);
        // The existing step is replaced only if it is still in Commands after the dialog;
        // otherwise control falls through and the volume is added with AddCommand.
        if (spot.Kind == SolraNexPlacement.VolumeSpotKind.ReplaceBeforePlay)
        {
            ScriptCommand existing = spot.Existing;
            if (existing != null && Commands.Contains(existing))
            {
                CommitCommandEditing(existing, volume, SelectedCommand);
                return;
            }
        }
        if (spot.Kind == SolraNexPlacement.VolumeSpotKind.BeforePlay)
        {
            int playIndex = spot.PlayIndex;
            // PlayIndex is bounds-checked because the list may have shrunk while the dialog was
            // open; an index out of range also falls back to AddCommand.
            if (playIndex >= 0 && playIndex < Commands.Count)
            {
                InsertBefore(Commands[playIndex], volume);
                return;
            }
        }
        AddCommand(volume);
    }

    /// <summary>
    /// RelayCommand generates a command property for this method, so the view can bind to it.
    /// </summary>
    [RelayCommand]
    private async Task AddPlayForAsync()
    {
        ScriptCommand selectedCommand = SelectedCommand;
        // Here no selection gives -1, which skips the End-of-script check below.
        int index = selectedCommand != null ? Commands.IndexOf(selectedCommand) : -1;
        // If the selected step is directly followed by END, the dialog never opens, because the
        // message says a Wait placed there does nothing.
        if (index >= 0 && index + 1 < Commands.Count && Commands[index + 1].Keyword == "END")
        {
            SetError("A Wait right before \"End of script\" does nothing, because the script stops there. Put the Wait earlier, or add it before a Stop.");
            return;
        }
        PlayForContext context = await GetPlayForContextAsync();
        // The dialog returns (unit, amount) pairs; null or an empty list means cancelled.
        IReadOnlyList<(string, int)> waits = await _dialogService.ShowPlayForDialogAsync(context);
        if (waits == null || waits.Count == 0)
        {
            return;
        }
        // Room is checked for every wait up front. For example, with MaxSteps 100 and 97 steps, a
        // request for 4 waits is refused and the message reports room for 3.
        if (Commands.Count + waits.Count > SolraNexTimeline.MaxSteps)
        {
            SetError($"That needs {waits.Count} wait steps, and this script only has room for {SolraNexTimeline.MaxSteps - Commands.Count:N0} more.");
            return;
        }
        foreach ((string waitUnit, int amount) in waits)
        {
            // Adding stops at the first wait that AddCommand rejects; waits added before it stay
            // in the script.
            if (!AddCommand(ScriptCommand.Wait(waitUnit, amount)))
            {
                return;
            }
        }
    }

    private async Task AnalyzeAsync()
    {
        string selectedFileName = SelectedFileName;
        string title = selectedFileName != null ? Path.GetFileNameWithoutExtension(selectedFileName) : "script";
        // The snapshot gives the background measurement a fixed list instead of the live
        // collection.
        List<ScriptCommand> commands = Commands.ToList();
        List<ScriptCommand> stereoSounds = new List<ScriptCommand>();
        Dictionary<ScriptCommand, TimeSpan> soundLengths = new Dictionary<ScriptCommand, TimeSpan>();
        ConnectedDevice device = _connectedDevice;
        if (device != null)
        {
            // MeasureSounds fills soundLengths and stereoSounds on the thread pool; with no device
            // both stay empty, and the analysis runs without lengths.
            await Task.Run(() => MeasureSounds(device, commands, soundLengths, stereoSounds));
        }
        // The stereo flags are set after the await, outside the Task.Run work.
        foreach (ScriptCommand stereoSound in stereoSounds)
        {
            stereoSound.IsStereoSound = true;
        }
        await _dialogService.ShowScriptAnalysisAsync("Analyze: " + title, ScriptNarrator.Analyze(commands, soundLengths));
    }

    private async Task<PlayForContext> GetPlayForContextAsync()
    {
        ScriptCommand selectedCommand = SelectedCommand;
        int index = selectedCommand != null ? Commands.IndexOf(selectedCommand) : Commands.Count - 1;
        string channel = GetTargetChannel();
        string channelName = DescribeChannel(channel);
        int playIndex = -1;
        // Math.Min clamps the start to the last valid index, and the loop walks upward to the
        // nearest PLAY for this channel at or above the spot.
        for (int i = Math.Min(index, Commands.Count - 1); i >= 0; i--)
        {
            ScriptCommand scriptCommand = Commands[i];
            if (scriptCommand != null && scriptCommand.Keyword == "PLAY" && SameIdentifier(scriptCommand, channel))
            {
                playIndex = i;
                break;
            }
        }
        if (playIndex < 0)
        {
            return PlayForContext.Unavailable(channelName + " has no Play step above this spot. Select its Play step (or one after it), then add.");
        }
        // Between that Play and the spot, a RESET on any channel, or a STOP on this channel, means
        // nothing is still playing.
        for (int i = playIndex + 1; i <= index && i < Commands.Count; i++)
        {
            if (Commands[i] is { Keyword: "RESET" } || (Commands[i] is { Keyword: "STOP" } stop && SameIdentifier(stop, channel)))
            {
                return PlayForContext.Unavailable(channelName + " is stopped before this spot, so there is nothing playing to repeat.");
            }
        }
        ScriptCommand selectSound = null;
        // The search looks above the Play for the nearest SELECT_SOUND on this channel that has a
        // value.
        for (int i = playIndex - 1; i >= 0; i--)
        {
            ScriptCommand scriptCommand = Commands[i];
            if (scriptCommand != null && scriptCommand.Keyword == "SELECT_SOUND" && scriptCommand.Value != null && SameIdentifier(scriptCommand, channel))
            {
                selectSound = scriptCommand;
                break;
            }
        }
        string soundPath = selectSound?.Value;
        if (soundPath == null)
        {
            return PlayForContext.Unavailable(channelName + " has no Choose sound step before its Play.");
        }
        // Time is counted from the Play through the spot, inclusive. For example, a Play at 3 and
        // a spot at 6 gives four steps.
        long secondsPlayed = SolraNexTimeline.SecondsPlayed(Commands.Skip(playIndex).Take(index - playIndex + 1));
        TimeSpan? length = null;
        ConnectedDevice device = _connectedDevice;
        if (device != null)
        {
            // With no device, length stays null and the result below is Unavailable.
            length = await Task.Run(() => ReadSoundLength(device, soundPath));
        }
        if (length.HasValue && length.Value > TimeSpan.Zero)
        {
            // The display name is the last backslash segment without its extension, so
            // "Sounds\Rain.wav" gives "Rain".
            return new PlayForContext(Path.GetFileNameWithoutExtension(soundPath.Split('\\').Last()), length.Value, secondsPlayed, null);
        }
        return PlayForContext.Unavailable("The length of this sound can't be read, so repetitions can't be worked out. Use a set time instead.");
    }

    private async Task CheckSoundFilesAsync()
    {
        // The warning is cleared first, so a script with no device, no steps or no missing files
        // ends with no warning.
        UnresolvedSoundFilesWarning = null;
        HasUnresolvedSoundFilesWarning = false;
        ConnectedDevice device = _connectedDevice;
        if (device == null || Commands.Count == 0)
        {
            return;
        }
        SolraNexFileResolver.Result resolution = SolraNexFileResolver.Resolve(Commands, device);
        // This is a copy, so declined fixes can be inserted without changing the resolver's list.
        List<string> unresolved = new List<string>(resolution.UnresolvedFileNames);
        if (resolution.Resolvable.Count > 0)
        {
            string fixList = string.Join("\n", resolution.Resolvable.Select(r => r.OldScriptPath + " → " + r.NewScriptPath));
            // The steps are held by themselves, not by index, so steps added, removed or moved
            // while the dialog is open don't make the update land on another step.
            List<ScriptCommand> movedSteps = resolution.Resolvable.Select(r => Commands[r.CommandIndex]).ToList();
            string movePrompt = ((resolution.Resolvable.Count == 1) ? "A sound this script uses has" : $"{resolution.Resolvable.Count} sounds this script uses have") + " moved on your unit. Suggested fixes:\n\n" + fixList + "\n\nUpdate this script to match? Nothing is saved until you Save.";
            if (await _dialogService.ShowConfirmAsync("Sound Files Moved", movePrompt, "Update References"))
            {
                // movedSteps and Resolvable share the same order, so i pairs each step with its
                // fix; a step no longer in Commands is skipped.
                for (int i = 0; i < movedSteps.Count; i++)
                {
                    SolraNexFileResolver.Resolution item = resolution.Resolvable[i];
                    int index = Commands.IndexOf(movedSteps[i]);
                    ScriptCommand scriptCommand = index >= 0 ? Commands[index] : null;
                    if (scriptCommand != null)
                    {
                        string identifier = scriptCommand.Identifier;
                        // A step with no identifier is skipped, because the replacement step needs
                        // its channel.
                        if (identifier != null)
                        {
                            ScriptCommand replacementStep = ScriptCommand.SelectSound(identifier, item.NewScriptPath);
                            Commands[index] = replacementStep;
                            RefreshSoundInfo(replacementStep);
                        }
                    }
                }
                // This only marks the script unsaved; the script is saved only when the user
                // chooses Save.
                IsDirty = true;
            }
            else
            {
                // Declined fixes go to the front of the warning, each with the old path noted, so
                // they show before files that have no match at all.
                unresolved.InsertRange(0, resolution.Resolvable.Select(r => r.NewScriptPath + " (not updated: " + r.OldScriptPath + ")"));
            }
        }
        if (unresolved.Count > 0)
        {
            string missingList = string.Join(", ", unresolved);
            string soundWord = ((unresolved.Count == 1) ? "this sound" : "these sounds");
            UnresolvedSoundFilesWarning = $"Couldn't find on your unit: {missingList}. Neither the preview nor your unit can play {soundWord} until it is put back or the script is updated.";
            HasUnresolvedSoundFilesWarning = true;
        }
    }
}
