/*
 * Previews single script steps on a local audio engine and moves scripts, with their sounds, into
 * and out of bundle files on the connected unit. PreviewStepAsync turns one parsed command into
 * audio-engine calls and a PreviewStatus message. The export and import methods both stop at once
 * while the script has unsaved edits, set IsSaving while they work, and ask the user through
 * dialogs before writing anything. They take an exclusive lease from _operationGate only after the
 * dialogs and release it in finally. Slow file work runs on Task.Run, and I/O-type failures are
 * logged and shown in EditError instead of being thrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

public sealed partial class SolraNexEditorViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Keywords not listed here do nothing. A command missing its identifier, or whose number
    /// doesn't parse, is skipped without any status change. SELECT_SOUND throws
    /// InvalidOperationException when no device is connected or the path doesn't resolve. Of the
    /// failures from loading the sound, only FileNotFoundException is handled here.
    /// </summary>
    private async Task PreviewStepAsync(ScriptCommand command, CancellationToken token)
    {
        switch (command.Keyword)
        {
            case "SELECT_SOUND":
            {
                string channel = command.Identifier;
                if (channel == null)
                {
                    break;
                }
                string value = command.Value;
                if (value == null)
                {
                    break;
                }
                // Shows only the last path segment to the user. For example,
                // "SOUNDS\\CROW\\call.wav" splits into three parts and gives "call.wav". A value
                // made only of backslashes gives no parts, so the whole value is shown instead.
                string[] segments = value.Split('\\', StringSplitOptions.RemoveEmptyEntries);
                string fileName = ((segments != null && segments.Length > 0) ? segments[^1] : value);
                // The status is set before the path is resolved, so the "choosing" text is already
                // showing if resolution throws.
                PreviewStatus = DescribeChannel(channel) + ": choosing \"" + fileName + "\"…";
                string path = _connectedDevice?.ResolveScriptPath(value) ?? throw new InvalidOperationException("\"" + value + "\" isn't a device sound path.");
                try
                {
                    // The sound loads off the UI thread. The token passed to Task.Run can only
                    // stop the work if it is cancelled before the work starts.
                    await Task.Run(() =>
                    {
                        _audioEngine.SelectSound(channel, path);
                    }, token);
                }
                catch (FileNotFoundException)
                {
                    // The channel is unloaded so that it has no sound, which matches the status
                    // text saying it stays silent.
                    _audioEngine.Unload(channel);
                    PreviewStatus = DescribeChannel(channel) + ": couldn't find \"" + fileName + "\" on your unit, so it stays silent.";
                }
                break;
            }
            case "PLAY":
            {
                string channel = command.Identifier;
                if (channel != null)
                {
                    PreviewStatus = DescribeChannel(channel) + ": playing.";
                    _audioEngine.Play(channel);
                }
                break;
            }
            case "STOP":
            {
                string channel = command.Identifier;
                if (channel != null)
                {
                    PreviewStatus = DescribeChannel(channel) + ": stopped.";
                    _audioEngine.Stop(channel);
                }
                break;
            }
            case "PAUSE":
            {
                string channel = command.Identifier;
                if (channel != null)
                {
                    PreviewStatus = DescribeChannel(channel) + ": paused.";
                    _audioEngine.Pause(channel);
                }
                break;
            }
            case "RESUME":
            {
                string channel = command.Identifier;
                if (channel != null)
                {
                    PreviewStatus = DescribeChannel(channel) + ": resumed.";
                    _audioEngine.Resume(channel);
                }
                break;
            }
            case "VOLUME":
            {
                string channel = command.Identifier;
                // The value must be a whole number. "80" sets the volume to 80, while "loud" or a
                // null value leaves the channel unchanged and shows no status.
                if (channel != null && int.TryParse(command.Value, out var volume))
                {
                    _audioEngine.SetVolume(channel, volume);
                }
                break;
            }
            case "PITCH":
            {
                string channel = command.Identifier;
                if (channel != null && int.TryParse(command.Value, out var pitch))
                {
                    _audioEngine.SetPitch(channel, pitch);
                }
                break;
            }
            // Only the pitch of channels S1 and S2 goes back to 0; volume and playback state are
            // left alone.
            case "RESET":
                _audioEngine.SetPitch("S1", 0);
                _audioEngine.SetPitch("S2", 0);
                break;
            case "WAIT_SECONDS":
            case "WAIT_MINUTES":
            case "WAIT_HOURS":
                // All three wait units share one path, and SolraNexTimeline converts the command
                // to a duration. Cancelling the token ends the wait early.
                await CountDownAsync(SolraNexTimeline.StepDuration(command), token);
                break;
        }
    }

    /// <summary>
    /// Writes the selected script and the sounds it uses to a bundle file the user picks. The
    /// method returns silently when no unit is connected or no script is selected.
    /// </summary>
    private async Task ExportBundleAsync()
    {
        ConnectedDevice device = _connectedDevice;
        string fileName = SelectedFileName;
        if (device == null || fileName == null)
        {
            return;
        }
        // The previous error is cleared first, so an old message doesn't stay next to the result
        // of this attempt.
        EditError = null;
        HasEditError = false;
        if (IsDirty)
        {
            EditError = "Save your changes to this script before exporting it.";
            HasEditError = true;
        }
        else
        {
            IsSaving = true;
            try
            {
                // The plan is worked out before any prompt. It lists the sounds found, the ones
                // missing and their total size, and the same plan object is later passed to
                // Export.
                ProHuntBundle.ExportPlan plan = await Task.Run(() => ProHuntBundle.PlanExport(device, fileName));
                if (plan.Missing.Count > 0)
                {
                    // The summary shows at most five names. With 7 missing sounds it lists the
                    // first five and adds ", ...". With 1 missing sound the text reads "1 sound
                    // ... so it won't".
                    string missingSummary = string.Join(", ", plan.Missing.Take(5)) + ((plan.Missing.Count > 5) ? ", ..." : string.Empty);
                    if (!(await _dialogService.ShowConfirmAsync("Export Pro-Hunt Bundle", $"{plan.Missing.Count} sound{((plan.Missing.Count == 1) ? "" : "s")} this script uses can't be found on your unit ({missingSummary}), so {((plan.Missing.Count == 1) ? "it" : "they")} won't be in the bundle. Export anyway?", "Export Anyway")))
                    {
                        return;
                    }
                }
                // The default name replaces the script's extension, so "dusk.txt" is offered as
                // "dusk.prohunt". A cancelled picker returns null or empty, and nothing is
                // written.
                string destination = await _fileDialogService.PickSaveFileAsync("Export Pro-Hunt bundle", Path.GetFileNameWithoutExtension(fileName) + ".prohunt", "prohunt", "Pro-Hunt bundles");
                if (string.IsNullOrEmpty(destination))
                {
                    return;
                }
                // The lease is requested after both dialogs, so the unit isn't held while the user
                // decides. A null lease means another operation holds it, and Reason may name that
                // operation.
                IDisposable exclusiveLease = _operationGate.TryAcquire("exporting a SolraNex script");
                try
                {
                    if (exclusiveLease == null)
                    {
                        EditError = "Please wait: " + (_operationGate.Reason ?? "another operation") + " is using your unit. Try exporting again when it finishes.";
                        HasEditError = true;
                        return;
                    }
                    try
                    {
                        await Task.Run(() =>
                        {
                            device.CompletedCopies.Clear();
                            ProHuntBundle.Export(device, plan, destination);
                        });
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        ErrorLog.Write("SolraNex bundle export failed", ex);
                        EditError = "Couldn't export the bundle. Check that the unit is still connected and the destination has room, then try again. (" + ex.Message + ")";
                        HasEditError = true;
                        return;
                    }
                    await _dialogService.ShowAlertAsync("Export Pro-Hunt Bundle", $"Saved \"{Path.GetFileName(destination)}\" with the script and {plan.Sounds.Count} sound{((plan.Sounds.Count == 1) ? "" : "s")} ({ByteSizeFormatter.Format(plan.TotalBytes)}).");
                }
                finally
                {
                    // The null check is needed because the try is entered even when no lease was
                    // granted.
                    exclusiveLease?.Dispose();
                }
            }
            finally
            {
                // This also runs on the early returns after a declined confirm or a cancelled
                // picker.
                IsSaving = false;
            }
        }
    }

    /// <summary>
    /// Copies a bundle's script and sounds onto the connected unit, can add the sounds to the
    /// unit's playlist, and then opens the imported script.
    /// </summary>
    private async Task ImportBundleAsync()
    {
        ConnectedDevice deviceConnection = _connectedDevice;
        if (deviceConnection == null)
        {
            return;
        }
        EditError = null;
        HasEditError = false;
        // Importing opens the imported script, which would discard the unsaved edits.
        if (IsDirty)
        {
            EditError = "Save your changes to this script before importing another one.";
            HasEditError = true;
            return;
        }
        // Both .prohunt and .zip files are accepted. If the user cancels, nothing else happens and
        // IsSaving is never set.
        string selectedPath = await _fileDialogService.PickFileAsync("Import a Pro-Hunt bundle", null, new[] { "prohunt", "zip" }, "Pro-Hunt bundles");
        if (!string.IsNullOrEmpty(selectedPath))
        {
            IsSaving = true;
            try
            {
                await SetImportStatusAsync("Reading the bundle...", true);
                ProHuntBundle.PrepareResult preparation = await Task.Run(() => ProHuntBundle.Prepare(deviceConnection, selectedPath));
                // The reading status is cleared before the dialogs, so it doesn't show behind
                // them.
                ImportStatus = null;
                ProHuntBundle.ImportPlan plan = preparation.Plan;
                // Prepare reports a failure through a null Plan with an optional Error, not by
                // throwing. A generic message is used when Error is null.
                if (plan == null)
                {
                    EditError = preparation.Error ?? "That bundle couldn't be read.";
                    HasEditError = true;
                    return;
                }
                bool addToPlaylist = false;
                // The two-choice dialog appears only when the bundle brings something new and a
                // playlist file exists on the unit. For example, AddedCount 0 plus two sounds
                // marked "added" gives 2, which is more than 0. In every other case a plain
                // confirm is shown, and addToPlaylist stays false.
                if (!(plan.AddedCount + plan.Sounds.Count(sound => sound.PlanChange == "added") > 0 && File.Exists(deviceConnection.PlaylistPath)))
                {
                    if (!(await _dialogService.ShowConfirmAsync("Import Pro-Hunt Bundle", BundleSummary(plan), "Import")))
                    {
                        return;
                    }
                }
                else
                {
                    string[] buttons = new[] { "Import and add to playlist", "Import only" };
                    string chosenButton = await _dialogService.ShowChoiceDialogAsync("Import Pro-Hunt Bundle", BundleSummary(plan) + "\n\nAdd the sounds to your playlist under \"" + plan.CategoryName + "\"?\nIf not, they won't show in the remote's menu until you add them on the Current Playlist screen. The script plays them either way.", buttons);
                    // A null choice means the dialog was dismissed, and that is treated as
                    // cancelling the import.
                    if (chosenButton == null)
                    {
                        return;
                    }
                    // Any answer other than the first button means import only.
                    addToPlaylist = chosenButton == "Import and add to playlist";
                }
                IDisposable exclusiveLease = _operationGate.TryAcquire("importing a Pro-Hunt bundle");
                try
                {
                    if (exclusiveLease == null)
                    {
                        EditError = "Please wait: " + (_operationGate.Reason ?? "another operation") + " is using your unit. Try importing again when it finishes.";
                        HasEditError = true;
                        return;
                    }
                    try
                    {
                        // A percentage is shown only when there are bytes to copy. Otherwise the
                        // step only saves the script, so a message without a percentage is shown.
                        if (plan.NewBytes > 0)
                        {
                            await SetImportStatusAsync("Copying sounds to your unit... 0%", false);
                        }
                        else
                        {
                            await SetImportStatusAsync("Saving the script to your unit...", true);
                        }
                        // Progress<int> is created here, so its callbacks run on the context
                        // captured at construction rather than on the worker thread that calls
                        // Apply.
                        Progress<int> progress = new Progress<int>(percent =>
                        {
                            ImportStatus = "Copying sounds to your unit... " + percent + "%";
                        });
                        await Task.Run(() =>
                        {
                            deviceConnection.CompletedCopies.Clear();
                            try
                            {
                                ProHuntBundle.Apply(deviceConnection, plan, progress);
                            }
                            finally
                            {
                                // The cache is invalidated in finally, so sounds already copied
                                // are seen even when Apply throws partway through.
                                deviceConnection.InvalidateSoundListCache();
                            }
                        });
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
                    {
                        ErrorLog.Write("SolraNex bundle import failed", ex);
                        EditError = "Couldn't finish the import. (" + ex.Message + ")";
                        HasEditError = true;
                        return;
                    }
                    string playlistWarning = null;
                    bool playlistUpdated = false;
                    if (addToPlaylist)
                    {
                        try
                        {
                            await SetImportStatusAsync("Adding the sounds to your playlist...", true);
                            // AddToPlaylist returns null on success or a warning text. Only a null
                            // result counts as updating the playlist.
                            playlistWarning = await Task.Run(() => ProHuntBundle.AddToPlaylist(deviceConnection, plan));
                            playlistUpdated = playlistWarning == null;
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            ErrorLog.Write("SolraNex bundle import: playlist update failed", ex);
                            playlistWarning = "The sounds and script were imported, but your playlist could not be updated. (" + ex.Message + ")";
                        }
                    }
                    // Device content is refreshed only when new sound files were added or the
                    // playlist changed. An import that only replaced the script skips this step.
                    if (plan.AddedCount > 0 || playlistUpdated)
                    {
                        deviceConnection.InvalidateSoundListCache();
                        _detection.NotifyDeviceContentChanged();
                    }
                    ImportStatus = null;
                    // LoadFromDevice reloads the script list so the imported file exists in it before it is
                    // selected.
                    LoadFromDevice(deviceConnection);
                    SelectedFileName = plan.ScriptFileName;
                    // When the playlist was not requested and no warning came back, the import
                    // finishes without any alert.
                    if (playlistUpdated)
                    {
                        await _dialogService.ShowAlertAsync("Import Pro-Hunt Bundle", $"Imported \"{Path.GetFileNameWithoutExtension(plan.ScriptFileName)}\" and added its sounds to your playlist under \"{plan.CategoryName}\". To get them on the remote: eject the unit, wait for the green light to stop blinking, power-cycle it, then run the sync from the TX2000.");
                    }
                    else if (playlistWarning != null)
                    {
                        await _dialogService.ShowAlertAsync("Import Pro-Hunt Bundle", playlistWarning);
                    }
                }
                finally
                {
                    exclusiveLease?.Dispose();
                }
            }
            finally
            {
                // This clears the status on every exit path, including early returns and
                // exceptions after a status was set.
                ImportStatus = null;
                IsSaving = false;
            }
        }
    }
}
