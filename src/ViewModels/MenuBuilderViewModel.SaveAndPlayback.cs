/*
 * Saves the Menu Builder playlist tree to the connected device, either on demand or from a
 * debounced auto-save timer, and previews sounds from device rows, the selected playlist entry or
 * sound-file items. A manual save of a workspace with no pending edits and an existing playlist
 * writes nothing. It refreshes the stashed copy and shows the sync message. Otherwise
 * SaveWorkspaceAsync does the write, refusing while any entry is unresolved. ScheduleAutoSave arms
 * a dispatcher timer whose tick runs RunAutoSaveAsync, and PauseAutoSave and ResumeAutoSave
 * bracket periods when it must wait. Playback shares one preview player, a generation counter and
 * a single callback that clears whichever row was last marked as playing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using SelsaRa.App.Models;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Utils;


namespace SelsaRa.App.ViewModels
{
    public partial class MenuBuilderViewModel : ViewModelBase, IDisposable
    {
        [RelayCommand]
        public async Task SaveAsync()
        {
            // The device is captured once, so every later step of this save uses the same device
            // even if the connection changes during an await.
            var device = _connectedDevice;
            if (device == null) return;

            // Pending edits, or no playlist written yet, need a real write; passing false takes
            // the manual path, which stashes the copy and shows the full sync instructions.
            if (IsDirty || HasNoPlaylist)
            {
                await SaveWorkspaceAsync(device, false);
                return;
            }

            // Nothing is dirty here, so a queued auto-save has nothing to write and is cancelled.
            _autoSaveTimer?.Stop();

            try
            {
                // Only I/O and access failures of the stash are logged and swallowed; the save
                // still counts as done, and any other exception propagates to the caller.
                await Task.Run(() => device.StashLastManualPlaylistCopy());
            }
            catch (Exception copyEx) when (copyEx is IOException
                || copyEx is UnauthorizedAccessException)
            {
                ErrorLog.Write("Last-manual playlist copy", copyEx);
            }

            AutoSavedText = null;
            // HasUnsyncedSave is set after a successful write and reset by ClearUnsyncedSave, so
            // the wording depends on whether a written playlist still awaits syncing.
            PostSaveSyncMessage = HasUnsyncedSave
                ? "Already saved, nothing new to write. If you haven't yet: disconnect, wait for the green light to stop blinking, power-cycle the unit, then sync your TX2000."
                : "Already saved. Your playlist on the unit is up to date, nothing to write.";
            HasPostSaveSyncMessage = true;

            if (HasUnsyncedSave)
                _feedback.PlayPing();
        }

        public async Task SaveWorkspaceAsync(ConnectedDevice device, bool isAuto)
        {
            // Busy state is raised before validation so the UI reflects the save even when it is
            // rejected immediately.
            IsAutoSaving = isAuto;
            IsBusy = true;
            PlaylistError = null;
            HasPlaylistError = false;

            InsertStatusText = isAuto ? "Auto-saving…" : "Saving…";
            InsertProgressPercent = 0;

            var unresolvedPaths = GetUnresolvedPaths(PlaylistTree);
            if (unresolvedPaths.Count > 0)
            {
                // With 7 unresolved entries the message lists the first five, then ", and 2 more";
                // with 1 it uses "file doesn't".
                var sample = string.Join(", ", unresolvedPaths.Take(5));
                var more = unresolvedPaths.Count > 5 ? $", and {unresolvedPaths.Count - 5} more" : "";
                PlaylistError = $"Can't save: {unresolvedPaths.Count} {(unresolvedPaths.Count == 1 ? "file doesn't" : "files don't")} match anything on your device ({sample}{more}). Remove or fix these entries first.";
                HasPlaylistError = true;
                // This early return is outside the try/finally, so the flags the finally would
                // reset are cleared by hand here.
                IsBusy = false;
                IsAutoSaving = false;
                InsertStatusText = null;
                return;
            }

            try
            {
                // The tree is converted to models on the calling thread, so the background save
                // never touches view-model nodes.
                var playlistRoots = PlaylistTree.Select(n => n.ToModel()).ToList();
                await Task.Run(() => _playlists.Save(device, playlistRoots));
                // The device's sound list changed on disk, so its cached listing is dropped.
                device.InvalidateSoundListCache();

                // An auto-save that finishes after the operator switched to another device
                // leaves the newly active workspace's state alone.
                if (isAuto && _connectedDevice != device)
                    return;

                // Clean but unsynced: the unit now holds a playlist the other hardware has not
                // picked up yet.
                IsDirty = false;
                HasUnsyncedSave = true;

                if (isAuto)
                {
                    // The time uses the current culture's short time format.
                    AutoSavedText = $"✓ Auto-saved workspace · {DateTime.Now:t}";
                }
                else
                {
                    try
                    {
                        // The computer's playlist copy is made only on a manual save; auto-saves leave it for
                        // the operator's explicit save.
                        await Task.Run(() => device.StashLastManualPlaylistCopy());
                    }
                    catch (Exception copyEx) when (copyEx is IOException
                        || copyEx is UnauthorizedAccessException)
                    {
                        ErrorLog.Write("Last-manual playlist copy", copyEx);
                    }

                    // Clears any earlier auto-save note so only the manual-save message shows.
                    AutoSavedText = null;

                    PostSaveSyncMessage = "Saved. After disconnecting your X360/X48, its green LED will start blinking. Wait until it stops, then power the unit off and back on before syncing your TX2000. This can take several minutes, so don't power the unit off while the light is still blinking.";
                    HasPostSaveSyncMessage = true;

                    _feedback.PlayPing();
                }
            }
            catch (Exception ex)
            {
                // Auto-save failures stay quiet apart from a flag and the log, because they happen
                // without the operator asking.
                if (isAuto)
                {
                    // Mark failure only if the save still applies to the active workspace;
                    // otherwise the failure is stale and showing "Changes not saved" for a
                    // workspace the operator has already moved on from would be wrong.
                    if (_connectedDevice == device)
                        HasAutoSaveFailed = true;
                    ErrorLog.Write("Playlist auto-save", ex);
                }
                else
                {
                    // Auto-save failures only set a flag and are logged, while manual failures
                    // show the exception message to the operator.
                    ErrorLog.Write("Playlist manual save", ex);
                    PlaylistError = "Couldn't save: " + ex.Message;
                    HasPlaylistError = true;
                }
            }
            finally
            {
                // Runs on success, failure and the stale-device return alike, so the busy state is
                // always cleared.
                IsBusy = false;
                IsAutoSaving = false;
                InsertStatusText = null;
            }
        }

        /// <summary>
        /// Saves the workspace if it has unsaved edits. Returns true when nothing is left unsaved.
        /// </summary>
        public async Task<bool> FlushPendingAutoSaveAsync()
        {
            // A clean workspace needs no save, so this succeeds without a device.
            if (!IsDirty)
                return true;

            var device = _connectedDevice;
            if (device == null)
                return false;

            await SaveWorkspaceAsync(device, true);
            // SaveWorkspaceAsync swallows its own failures and leaves IsDirty set on error or
            // unresolved entries, so this reports false in those cases.
            return !IsDirty;
        }

        private async Task PlaySoundAsync(string path, string displayName, Action<bool> setPlaying)
        {
            // Stopping first bumps the generation and clears the previous row, so the generation
            // captured next belongs to this playback alone.
            StopPlayback();
            PlaylistError = null;
            HasPlaylistError = false;

            var generation = _playbackGeneration;
            // Remembered so ClearPlayingIndicator can reset exactly this row later.
            _setPlayingState = setPlaying;
            setPlaying(true);

            try
            {
                // Only the listed exception types are handled; anything else propagates to the
                // caller.
                await _audioPreview.PlayAsync(path);
            }
            catch (Exception ex) when (ex is IOException
                || ex is NotSupportedException
                || ex is ArgumentException
                || ex is UnauthorizedAccessException)
            {
                ErrorLog.Write("Menu Builder: couldn't play sound", ex);
                // If another play or stop bumped the generation during the await, the indicator
                // now belongs to that newer playback and is left alone.
                if (generation == _playbackGeneration)
                    ClearPlayingIndicator();

                // A missing file gets its own message; every other handled failure is reported as
                // unreadable audio.
                PlaylistError = ex is FileNotFoundException
                    ? "Couldn't play \"" + displayName + "\" - the file wasn't found."
                    : "Couldn't play \"" + displayName + "\" - the file couldn't be read as audio.";
                HasPlaylistError = true;
            }
        }

        public async Task PlayDeviceNodeAsync(DeviceTreeNodeViewModel node)
        {
            if (node == null || node.IsDirectory)
                return;

            // Invoking a row that is already playing acts as a stop toggle.
            if (node.IsPlaying)
            {
                StopPlayback();
                return;
            }

            // Checked after the toggle, so stopping still works while work is blocked.
            if (IsWorkBlocked)
                return;

            await PlaySoundAsync(node.FullPath, node.Name, playing => node.IsPlaying = playing);
        }

        /// <summary>
        /// Concurrent execution lets a second invocation run while the first is still awaiting
        /// playback, which is how it stops that sound.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = true)]
        public async Task PlaySelectedPlaylistNodeAsync()
        {
            if (IsPlayingSound)
            {
                StopPlayback();
                return;
            }

            if (IsWorkBlocked)
                return;

            var device = _connectedDevice;
            if (device == null)
                return;

            var node = _selectedNode;
            if (node == null || node.IsDirectory)
                return;

            // The file path is the device folder of the entry's parent joined with the entry name.
            await PlaySoundAsync(
                Path.Combine(DeviceFolder(device, node.Parent), node.Name),
                node.Name,
                SetSelectedPlaylistNodePlaying);
        }

        public async Task PlaySoundFileAsync(SoundFileItem item)
        {
            if (item == null)
                return;

            // As with device rows, invoking a playing item stops it.
            if (item.IsPlaying)
            {
                StopPlayback();
                return;
            }

            await PlaySoundAsync(item.FullPath, item.FileName, playing => item.IsPlaying = playing);
        }

        private async Task RunAutoSaveAsync()
        {
            try
            {
                // Conditions are rechecked at tick time, since edits, pauses or disconnects may
                // have happened during the wait.
                if (_disposed || !TryGetAutoSaveDevice(out var device))
                    return;

                if (IsWorkBlocked || IsDragInProgress)
                {
                    // Rather than save mid-operation or mid-drag, the save is retried in 15
                    // seconds; ScheduleAutoSave still honours pause and disposal.
                    ScheduleAutoSave(15);
                    return;
                }

                await SaveWorkspaceAsync(device, true);
            }
            catch (Exception ex)
            {
                // This runs from a timer tick with no awaiting caller, so anything escaping is
                // logged here instead.
                ErrorLog.Write("Playlist auto-save", ex);
            }
        }
            /// <summary>Stops the preview and clears whichever row showed it as playing.</summary>
        public void StopPlayback()
        {
            _audioPreview.Stop();
            // Incrementing the generation invalidates any in-flight PlaySoundAsync, so its late
            // failure will not clear a newer indicator.
            _playbackGeneration++;
            ClearPlayingIndicator();
        }

        private void ClearPlayingIndicator()
        {
            // The callback is invoked once and then dropped, so a second clear does not touch the
            // row again.
            _setPlayingState?.Invoke(false);
            _setPlayingState = null;
            OnPlayingSoundChanged(false);
        }

        /// <summary>
        /// The selected playlist entry has no per-row flag; its playing state goes only through
        /// OnPlayingSoundChanged.
        /// </summary>
        private void SetSelectedPlaylistNodePlaying(bool playing) => OnPlayingSoundChanged(playing);

        /// <summary>Holds the background save back (eject, closing) until ResumeAutoSave.</summary>
        public void PauseAutoSave()
        {
            _autoSavePaused = true;
            // Stopping the timer drops a pending save; ResumeAutoSave schedules a new one if edits
            // remain.
            _autoSaveTimer?.Stop();
        }

        public void ResumeAutoSave()
        {
            _autoSavePaused = false;
            // Resuming restarts the full delay instead of saving immediately.
            if (IsDirty)
                ScheduleAutoSave(AutoSaveDelaySeconds);
        }

        public void ClearUnsyncedSave() => HasUnsyncedSave = false;

        public void MarkUnsyncedSave() => HasUnsyncedSave = true;

        private void ScheduleAutoSave(int delaySeconds)
        {
            if (_disposed || _autoSavePaused)
                return;

            // The timer is created lazily once; its tick stops it, so each schedule fires at most
            // once.
            if (_autoSaveTimer is null)
            {
                _autoSaveTimer = new DispatcherTimer();
                _autoSaveTimer.Tick += (_, _) =>
                {
                    _autoSaveTimer.Stop();
                    // Storing the task lets other code await an auto-save that is already running.
                    PendingAutoSaveTask = RunAutoSaveAsync();
                };
            }

            // Each edit restarts the wait, so a burst of edits is saved once.
            _autoSaveTimer.Stop();
            // Example: calling this with 15 while a 30-second wait is pending replaces it with a
            // fresh 15-second wait.
            _autoSaveTimer.Interval = TimeSpan.FromSeconds(delaySeconds);
            _autoSaveTimer.Start();
        }

        private bool TryGetAutoSaveDevice(out ConnectedDevice device)
        {
            // A null device makes the method return false, so callers only use device when it
            // returns true.
            device = _connectedDevice!;
            return device is not null && IsDirty && !_autoSavePaused;
        }

        /// <summary>Playlist paths of the entries that match nothing on the unit; saving waits until there are none.</summary>
        private static IReadOnlyList<string> GetUnresolvedPaths(IEnumerable<PlaylistNodeViewModel> roots)
        {
            // Depth-first with each parent before its children: unresolved root A with unresolved
            // child B yields A, then B.
            var paths = new List<string>();
            foreach (var node in roots)
            {
                if (node.IsUnresolved)
                    paths.Add(node.FullPath);
                paths.AddRange(GetUnresolvedPaths(node.Children));
            }
            return paths;
        }
    }
}
