using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SelsaRa.App.ViewModels;
using SelsaRa.Core.SolraNex;

namespace SelsaRa.App.Views;

public partial class SolraNexEditorView : UserControl
{
    private readonly Dictionary<(bool IsAdd, bool IsSound, int Index), TextBlock> _commandRowLabels = new();
    private readonly Dictionary<SoundCategory, WrapPanel> _libraryPanels = new();

    private void ResetLibraryNavigation() => _libraryNavController?.ResetHistory();

    /// <summary>
    /// Looks up the voice preview for a sound row, replaces the row label when one loads, and
    /// recolours the row. The row counts as "on" only when no preview was found.
    /// </summary>
    private async Task AddPreviewsAsync(bool isAdd, bool isSound, int index)
    {
        if (_vm is null || !isSound)
        {
            return;
        }

        var preview = await _vm.LoadVoicePreviewAsync(index);
        if (preview is not null && _commandRowLabels.TryGetValue((isAdd, isSound, index), out var label))
        {
            label.Text = CommandText(preview);
        }

        // The label sits in a Grid inside the row Grid inside the Border, so three Parent hops
        // reach the row container built by CreateCommandRow.
        if (_commandRowLabels.TryGetValue((isAdd, isSound, index), out var rowLabel) && rowLabel.Parent?.Parent?.Parent is Border container)
        {
            ApplyCommandRowColors(container, isOn: preview is null);
        }
    }

    /// <summary>
    /// Plays the script from startIndex. The _busy flag and IsPreviewRunning stop a second preview
    /// from starting while one runs.
    /// </summary>
    private async Task RunPreviewFromAsync(int startIndex)
    {
        if (_player is null || _vm is null || _busy || _vm.IsPreviewRunning)
        {
            return;
        }

        _busy = true;
        _vm.IsPreviewRunning = true;
        _vm.IsPreviewPaused = false;
        // Clears any stop left from an earlier preview, otherwise the new playback would end at
        // once.
        _player.ClearPreviewStop();
        _activePreviewStartIndex = startIndex;
        Control? bridge = null;
        try
        {
            // Focus is moved onto the bridge and then this view so the Space and Esc keys reach
            // the view during playback.
            bridge = CollectFocusBridge();
            if (bridge is not null)
            {
                bridge.Focusable = true;
                bridge.Focus();
            }

            Focusable = true;
            Focus();

            var playback = await _player.PlayCommandsAsync(_vm.Commands, SystemSounds.Load, SystemSounds.Base, LibrarySounds.BundlePath, startIndex);
            if (playback.Completed)
            {
                SystemSounds.PlayCompleted();
            }

            _vm.StatusText = $"Preview: {InspectDisplayName()}";
            ShowPreviewSummary(playback);
        }
        catch (Exception exception)
        {
            _vm.StatusText = $"Preview failed: {ErrorMessages.Simple(exception)}";
        }
        finally
        {
            _activePreviewStartIndex = -1;
            _vm.IsPreviewRunning = false;
            _vm.IsPreviewPaused = false;
            _busy = false;
            // Posted at Input priority so it runs after the state above has settled. PausePreview
            // returns early here because IsPreviewRunning is already false.
            Dispatcher.UIThread.Post(() => PausePreview(), DispatcherPriority.Input);
        }
    }

    private void ShowPreviewSummary(PlaybackResult result)
    {
        if (_vm is null)
        {
            return;
        }

        // Height covers the warning line, a 28 pixel header, up to 14 step rows and one spare row.
        // With 20 steps: 24 + 28 + 14 × 24 + 24 = 412.
        const int RowHeight = 24;

        // The first warning wins over the completion text, so a finished run with warnings still
        // shows the warning.
        var warning = result.Warnings.Count > 0 ? result.Warnings[0] : result.Completed ? "Preview complete" : "Preview stopped";
        var rowCount = Math.Min(_vm.Commands.Count, 14);
        var panelHeight = RowHeight + 28 + rowCount * RowHeight + RowHeight;

        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 6,
            Width = 500,
        };

        var warningLabel = new TextBlock
        {
            Text = warning,
            FontWeight = FontWeight.SemiBold,
            Foreground = result.Warnings.Count > 0 ? Brushes.OrangeRed : Brushes.Black,
        };
        panel.Children.Add(warningLabel);

        if (result.Played.Count > 0)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            header.Children.Add(new TextBlock { Text = "#", Width = 28, FontSize = 12, Foreground = Brushes.Gray });
            header.Children.Add(new TextBlock { Text = "type", Width = 56, FontSize = 12, Foreground = Brushes.Gray });
            header.Children.Add(new TextBlock { Text = "sound / control", Width = 252, FontSize = 12, Foreground = Brushes.Gray });
            header.Children.Add(new TextBlock { Text = "shortcut", Width = 100, FontSize = 12, Foreground = Brushes.Gray });
            panel.Children.Add(header);
        }

        var list = new ScrollViewer { Content = panel, Height = panelHeight };
        var dialog = new ContentDialog
        {
            Title = result.Completed ? "Preview complete" : "Preview stopped",
            Content = list,
            PrimaryButtonText = "Done",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Not awaited, so the finally block of the preview runs without waiting for the user to
        // close the dialog.
        _ = dialog.ShowAsync();
    }

    /// <summary>
    /// Does nothing unless a preview is running and not already paused, so repeated calls are
    /// harmless.
    /// </summary>
    private void PausePreview()
    {
        if (_player is null || _vm is null || !_vm.IsPreviewRunning || _vm.IsPreviewPaused)
        {
            return;
        }

        _player.RequestPause();
        _vm.IsPreviewPaused = true;
        _vm.StatusText = "Preview paused - Space to resume, Esc or clicking away to stop.";
    }

    private void ResumePreview()
    {
        if (_player is null || _vm is null || !_vm.IsPreviewRunning || !_vm.IsPreviewPaused)
        {
            return;
        }

        _player.ClearPreviewPause();
        _vm.IsPreviewPaused = false;
        _vm.StatusText = "Preview resumed.";
        FocusSelectedCommand();
    }

    private void StopPreview()
    {
        if (_player is null || _vm is null || !_vm.IsPreviewRunning)
        {
            return;
        }

        _player.RequestPreviewStop();
        _vm.IsPreviewRunning = false;
        _vm.IsPreviewPaused = false;
    }

    /// <summary>
    /// Space toggles between pause and resume, and only while a preview is running.
    /// </summary>
    private void RefreshPreviewCommandView()
    {
        if (_vm is null || !_vm.IsPreviewRunning)
        {
            return;
        }

        if (_vm.IsPreviewPaused)
        {
            ResumePreview();
        }
        else
        {
            PausePreview();
        }
    }

    private void LoadSelectedSolraNexFile()
    {
        if (_vm is null)
        {
            return;
        }

        // Both paths start equal. Saving measures against _currentScriptPath and hands
        // _loadedScriptPath to the save state.
        _loadedScriptPath = ResolveSolraNexPath(_vm.SelectedFileName);
        _currentScriptPath = _loadedScriptPath;
        _vm.ScanLibraryAssets();
        _vm.ResetDirty();
        FocusSelectedCommand();
    }

    /// <summary>
    /// Renames the selected script file on the device, saving pending edits first and checking
    /// storage before moving it.
    /// </summary>
    private async Task RenameScriptAsync()
    {
        if (_vm is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var oldName = _vm.SelectedFileName;
        if (string.IsNullOrWhiteSpace(oldName))
        {
            return;
        }

        var prompt = new RenamePromptWindow(PlaceholderProvider.SafeBaseName(oldName));
        var newStem = await prompt.ShowDialog<string?>(owner);
        if (string.IsNullOrWhiteSpace(newStem))
        {
            return;
        }

        // The extension is fixed, so the user only types the stem.
        var newName = $"{newStem.Trim()}.FP1";
        // Case-insensitive, so a rename that only changes letter case is treated as no change.
        if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The drive is captured before the save, so both paths use the same drive even if the save
        // reloads state.
        var deviceDrive = _vm.Drive;
        if (_vm.IsDirty)
        {
            await SaveEditsAsync("Save changes before renaming the script?", success: "Saved changes.");
        }

        var source = Path.Combine(deviceDrive, ModelConfig.SolraNexRootFolder, ModelConfig.SolraNexFolder, oldName);
        var destination = Path.Combine(deviceDrive, ModelConfig.SolraNexRootFolder, ModelConfig.SolraNexFolder, newName);
        if (!File.Exists(source))
        {
            await OperationDialogs.ShowMessageAsync("Rename Script", $"{oldName} was not found.");
            return;
        }

        if (File.Exists(destination))
        {
            await OperationDialogs.ShowMessageAsync("Rename Script", $"A script named {newName} already exists on the radio.");
            return;
        }

        var queryResult = StartOperation("Rename Script", "Checking radio storage…");
        try
        {
            // Storage is checked with the source file's own size before the user is asked to
            // confirm.
            await Task.Run(() => SolraNexScripts.ValidateSpace(deviceDrive, Inspect(source).ByteLength, source));
            FinishOperation(queryResult, success: true, "Radio space checked.");

            if (!await OperationDialogs.ConfirmAsync("Rename Script", $"Rename {ModelConfig.DisplayName}'s {oldName} to {newName}? The file on the radio will move to that name; the original is not kept.", primaryText: "Rename"))
            {
                return;
            }

            var result = StartOperation("Rename Script", "Renaming the script on the radio…");
            // A move, so the old name no longer exists on the device afterwards.
            await Task.Run(() => File.Move(source, destination));
            RefreshBelteLixState();
            FinishOperation(result, success: true, $"Renamed to {newName}.");
        }
        catch (Exception exception)
        {
            // If no operation is in progress, a throwaway controller is used so FinishOperation
            // still gets a target.
            FinishOperation(CurrentProgressController ?? new ProgressController(), success: false, "Rename failed.");
            await ShowOperationFailureAsync("Rename Script", exception);
        }
    }

    private async Task DeleteScriptAsync()
    {
        if (_vm is null)
        {
            return;
        }

        var name = _vm.SelectedFileName;
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var confirmed = await OperationDialogs.ConfirmAsync("Delete Script", $"Delete {ModelConfig.DisplayName}'s {name}? This removes the file from the radio's {ModelConfig.SolraNexFolder} folder.", primaryText: "Delete", destructive: true);
        if (!confirmed)
        {
            return;
        }

        var deviceDrive = _vm.Drive;
        var path = Path.Combine(deviceDrive, ModelConfig.SolraNexRootFolder, ModelConfig.SolraNexFolder, name);
        try
        {
            await Task.Run(() => File.Delete(path));
            RefreshBelteLixState();
            // After a delete the first remaining script is loaded. When none are left, the list
            // auto-open flag is reset and the view reloads.
            if (_vm.SolraNexFileNames.Count > 0)
            {
                _vm.SelectedFileName = _vm.SolraNexFileNames[0];
                LoadSelectedSolraNexFile();
            }
            else
            {
                _listAutoOpened = false;
                Reload();
            }
        }
        catch (Exception exception)
        {
            await OperationDialogs.ShowMessageAsync("Delete Script", ErrorMessages.Enriched(exception, "delete script"));
        }
    }

    /// <summary>
    /// Writes the edited commands to the device. A title shows a confirm prompt first; without a
    /// title it saves straight away.
    /// </summary>
    private async Task SaveEditsAsync(string? title = null, string? success = null)
    {
        if (_vm is null)
        {
            return;
        }
        if (!string.IsNullOrWhiteSpace(title) && !await OperationDialogs.ConfirmAsync(title, "Keep these edits to the radio now?"))
        {
            return;
        }

        var available = await Task.Run(() => DeviceSpace.Available(_vm.Drive));
        var limit = await Task.Run(() => SolraNexScripts.AvailableCapacityBytes(_vm.Drive, _currentScriptPath, _libraryStatus.FitsInReserve));
        var bytes = await Task.Run(() => SolraNexScripts.MeasureBytes(_vm.Commands, _vm.CustomSound, _vm.CustomSoundWav, _vm.SoundRefs));
        // Negative measurements are clamped to zero before the limit check.
        var footprint = Math.Max(0, bytes);
        // The room check is skipped when free space is unknown or the script has no commands.
        if (available is long space && _vm.Commands.Count > 0 && footprint > limit)
        {
            await OperationDialogs.ShowMessageAsync("No Room For Script Edits", $"The edited SolraNex script needs about {StorageText.Bytes(footprint)}, but about {StorageText.Bytes(space)} is free on the radio. Preserved wav resources use the existing radio library instead of being added again.");
            return;
        }

        var title2 = $"Saving {_vm.SelectedFileName}";
        var progress = new ProgressController();
        SetBusy(true);
        SetProgressState(TaskbarItemProgressState.Indeterminate);
        // Assets copied by the old and new command sets are combined so library files no longer
        // referenced can be removed after the save.
        var oldCopied = new HashSet<string>(SoundLibrary.CopiedLibraryAssets(_vm.CustomSound, _vm.SoundRefs), StringComparer.OrdinalIgnoreCase);
        var activeCopied = new HashSet<string>(SoundLibrary.CopiedLibraryAssets(_vm.Commands.Select(command => CommandRecordingNaming.Unescape(command.Sound) ?? "").ToArray(), _vm.SoundRefs), StringComparer.OrdinalIgnoreCase);
        var copied = new HashSet<string>(oldCopied, StringComparer.OrdinalIgnoreCase);
        copied.UnionWith(activeCopied);
        var voiceByName = _vm.LoadVoicePreviewsForSave(progress);

        var dialog = OperationDialogs.CreateProgress(title2);
        dialog.Show(owner: null);

        ValueTask prewarm = ValueTask.CompletedTask;
        if (_player is not null)
        {
            // Playback warm-up starts in parallel with the save and is awaited before reload.
            prewarm = _player.PreWarmFfplayAsync();
        }

        var wavSoundsBlocked = HasWavSoundRecordings();
        try
        {
            var state = new SolraNexScripts.ScriptState(_vm.SelectedFileName ?? "", _vm.Commands, _loadedScriptPath, _vm.HeaderRows, _vm.CustomSound, _vm.CustomSoundWav, _vm.SoundRefs, _vm.FoxPack, _vm.SourceLog, _vm.Catalog, _actionOverrideCodes);
            var options = new SolraNexScripts.SaveOptions(allowPreservedWav: !wavSoundsBlocked, replaceFiles: activeCopied);
            var foldersCreated = await Task.Run(() => SolraNexScripts.EnsureScriptFolders(_vm.Drive));
            var result = await Task.Run(() => SolraNexScripts.Save(_vm.Drive, state, dialog.Controller, options));
            // Stops if the view stopped being busy while the save was running.
            if (!_busy)
            {
                return;
            }

            _vm.Commands.Clear();
            foreach (var command in result.Commands)
            {
                _vm.Commands.Add(new EditableCommand(command));
            }

            _vm.CustomSound = result.CustomSound;
            _vm.CustomSoundWav = result.CustomSoundWav;
            _vm.SoundRefs = result.SoundRefs;
            _vm.BuildRef = result.BuildRef;
            // Keeps the selection in range after the list is rebuilt. An empty list gives -1.
            _vm.SelectedCommandIndex = Math.Clamp(_vm.SelectedCommandIndex, -1, _vm.Commands.Count - 1);
            StorageText.RemoveUnreferencedLibraryFiles(_vm.Drive, _currentScriptPath, copied);

            if (_player is not null)
            {
                await prewarm;
            }

            Reload();
            RefreshBelteLixState();
            dialog.Complete(success ?? $"Saved {result.Commands.Count} action(s).");
            _vm.ResetDirty();
            // The progress dialog stays open for up to 2.5 seconds unless it asks to close sooner.
            await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(2.5)), dialog.AutoCloseRequest.Task);
        }
        catch (Exception exception)
        {
            dialog.Fail("Save failed.");
            await ShowOperationFailureAsync("Save SolraNex Script", exception);
        }
    }

    /// <summary>
    /// Syncs the connection flags and the script file list with the drive. A read failure is shown
    /// as disconnected with the error.
    /// </summary>
    private void RefreshBelteLixState()
    {
        if (_vm is null)
        {
            return;
        }

        _vm.IsDeviceConnected = _vm.Drive.Length > 0;
        // Set before the list refresh so a disconnected drive never reports "no scripts".
        _vm.HasNoSolraNexFiles = _vm.IsDeviceConnected && _vm.SolraNexFileNames.Count == 0;
        if (!_vm.IsDeviceConnected)
        {
            _vm.DisconnectedMessage = $"Connect your {ModelConfig.DisplayName} to edit, duplicate, or delete its SolraNex scripts.";
            return;
        }

        try
        {
            _vm.SolraNexFileNames.Clear();
            foreach (var path in ModelConfig.SolraNexFilesInDrive(_vm.Drive))
            {
                _vm.SolraNexFileNames.Add(Path.GetFileName(path));
            }

            _vm.HasNoSolraNexFiles = _vm.SolraNexFileNames.Count == 0;
            if (_vm.HasNoSolraNexFiles)
            {
                _vm.DisconnectedMessage = $"No SolraNex scripts found on your {ModelConfig.DisplayName} yet. Create one to get started.";
            }
        }
        catch (Exception exception)
        {
            _vm.IsDeviceConnected = false;
            _vm.DisconnectedMessage = $"Could not read SolraNex files: {ErrorMessages.Simple(exception)}";
        }
    }

    /// <summary>
    /// Builds one fixed-width row: status, command text and shortcut columns at 20, 350 and 140, so
    /// 510 pixels wide. The label is stored under (isAdd, isSound, index) for later updates.
    /// </summary>
    private Border CreateCommandRow(bool isAdd, bool isSound, int index, string text, string? shortcut, bool isOn)
    {
        const int StatusWidth = 20;
        const int CommandWidth = 350;
        const int ShortcutWidth = 140;

        var statusLabel = new TextBlock { Text = isOn ? "+" : "", FontSize = 16, FontWeight = FontWeight.Bold, Width = 16, Height = 24, TextAlignment = Avalonia.Media.TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var label = new TextBlock { Text = text, FontSize = 13, Width = CommandWidth, Height = 24, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var shortcutLabel = new TextBlock { Text = shortcut ?? "", FontSize = 12, FontWeight = FontWeight.SemiBold, Width = ShortcutWidth, Height = 24, TextAlignment = Avalonia.Media.TextAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Foreground = Avalonia.Media.Brushes.Teal };
        var rowLayout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions($"{StatusWidth},{CommandWidth},{ShortcutWidth}"),
            Width = StatusWidth + CommandWidth + ShortcutWidth,
            Height = 24,
        };
        rowLayout.Children.Add(statusLabel);
        statusLabel.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(statusLabel, 0);
        var commandArea = new Grid
        {
            Height = 24,
        };
        commandArea.Children.Add(label);
        label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(commandArea, 1);
        rowLayout.Children.Add(commandArea);
        rowLayout.Children.Add(shortcutLabel);
        shortcutLabel.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(shortcutLabel, 2);

        var container = new Border
        {
            Child = rowLayout,
            Width = StatusWidth + CommandWidth + ShortcutWidth,
            Height = 24,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Tag = (isAdd, index),
        };
        ApplyCommandRowColors(container, isOn);

        container.PointerReleased += (_, _) =>
        {
            if (_vm is not null)
            {
                _vm.EnterCommandsPane();
                _vm.SelectFromEitherList(isAdd, index);
            }
            FocusEditorFromList();
        };
        _commandRowLabels[(isAdd, isSound, index)] = label;
        return container;
    }

    /// <summary>
    /// Focus highlight takes priority, then the "on" orange, then the teal default.
    /// </summary>
    private static void ApplyCommandRowColors(Border container, bool isOn)
    {
        var isFocused = container.Tag is (bool isAdd, int index)
            && SolraNexEditorView.Current?._vm is { } vm
            && vm.IsAddTab == isAdd
            && vm.IsEditorInputSurfaceFocused
            && vm.SelectedCommandIndex == index;
        container.Background = isFocused ? Avalonia.Media.Brushes.LightBlue : isOn ? new SolidColorBrush(Color.FromArgb(44, 255, 127, 0)) : new SolidColorBrush(Color.FromArgb(28, 0, 128, 128));
    }

    private async Task AddCommandFilterChangedAsync()
    {
        if (_vm is not null)
        {
            _vm.TimingAllowed.ApplyDefaultForSound(_vm.AddSelectedSound, _vm.ActiveTimingSeconds, 2.0);
            _vm.InputAllowed.ApplyDefaultForSound(_vm.AddSelectedSound, _vm.InputSeconds, 2.0);
        }
        await Task.CompletedTask;
    }

    private Task ClearAddCommandFilterAsync()
    {
        _vm?.ClearAddCommandFilter();
        return Task.CompletedTask;
    }

    private void UpdateCommandRowHighlighting()
    {
        if (_vm is null)
        {
            return;
        }

        foreach (var ((isAdd, isSound, index), label) in _commandRowLabels)
        {
            // && binds tighter than ||, so each side checks the list that belongs to its tab.
            bool isOn = isAdd && AddCommands.Any(c => c.Index == index) || !isAdd && _vm.Commands.Any(c => c.Index == index);
            if (label.Parent?.Parent?.Parent is Border container)
            {
                ApplyCommandRowColors(container, isOn);
            }
        }
    }

    private static string CommandText(EditableCommand command) => $"{command.Function} ({CommandDisplay.DecimalFormat(command.RawValue)}) → {command.Sound}";

    private static void OpenRecorderLibrary() => SystemPanels.OpenRecorderLibrary();

    /// <summary>
    /// Rebuilds the recorder file list from each category folder, keeping only generated WAV names
    /// for the current material that are either manual bases or have no legacy copy index.
    /// </summary>
    private static void RefreshRecorderFileNames(SolraNexEditorViewModel vm)
    {
        const string AutoBasePoster = "Auto-generated SolraNex script";
        vm.RecorderFileNames.Clear();
        foreach (SoundCategory category in Enum.GetValues<SoundCategory>())
        {
            var folder = CommandRecordingLinks.RecorderFolderFor(vm.Drive, category);
            // Categories without a folder on the drive are skipped instead of failing the
            // enumeration.
            if (!Directory.Exists(folder))
            {
                continue;
            }

            var manualBases = new HashSet<string>(
                CommandRecordingLinks.ManualNames(vm.Drive, category),
                StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(folder, "*.wav")
                .Select(Path.GetFileName)
                .Where(name => name is not null)
                .Select(name => name!)
                .Where(CommandRecordingLinks.IsGeneratedNameForCurrentMaterial)
                .Where(name =>
                {
                    var baseName = RemovePoster(name, AutoBasePoster);
                    return manualBases.Contains(baseName)
                        || CommandRecordingLinks.LegacyCopyIndex(category, Path.GetFileNameWithoutExtension(name)) is null;
                }))
            {
                vm.RecorderFileNames.Add(file);
            }
        }
    }
}
