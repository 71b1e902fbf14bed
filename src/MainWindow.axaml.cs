using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;
using SelsaRa.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelsaRa.App;

public partial class MainWindow : Window
{
    // Up Up Down Down Left Right Left Right B A toggles between Loadout and
    // Playlist wording.
    private static readonly Key[] WordingCheatCode =
    {
        Key.Up, Key.Up, Key.Down, Key.Down,
        Key.Left, Key.Right, Key.Left, Key.Right, Key.B, Key.A,
    };

    /// <summary>
    /// Index of the next expected key in WordingCheatCode; always 0..Length-1 between key presses,
    /// reset to 0 once the sequence completes.
    /// </summary>
    private int _wordingCheatProgress;
    /// <summary>
    /// Set just before the window's own Close() so the re-raised Closing event passes straight
    /// through instead of prompting again.
    /// </summary>
    private bool _isClosing;

    public MainWindow() => InitializeComponent();

    /// <summary>
    /// async void handler: e.Cancel must be set before the first await, because the close decision
    /// is read once the handler yields.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        if (DataContext is MainWindowViewModel viewModel)
        {
            // File-modifying operation in progress: cancel the close, show
            // alert, and let the operation finish.
            if (viewModel.IsBackupOrRestoreInProgress)
            {
                e.Cancel = true;
                await viewModel.ShowOperationInProgressAlertAsync();
                return;
            }

            // A save is running: cancel the close and wait for it to finish.
            if (viewModel.IsSavingInProgress)
            {
                e.Cancel = true;
                // After the save finishes, the close that was cancelled above is only re-issued
                // here when nothing else is pending.
                await viewModel.WaitForInProgressSavesAsync();
                if (viewModel.IsDeviceWorkInProgress)
                {
                    await viewModel.ShowDeviceWorkInProgressAlertAsync();
                    return;
                }

                // No unsaved changes: close cleanly without prompting.
                if (!viewModel.HasUnsavedChanges)
                {
                    _isClosing = true;
                    Close();
                    return;
                }
            }

            // Device write in flight: block close so the app isn't killed
            // mid-program and the SD card isn't left in an unknown state.
            if (viewModel.IsDeviceWorkInProgress)
            {
                e.Cancel = true;
                await viewModel.ShowDeviceWorkInProgressAlertAsync();
                return;
            }

            // Nothing to lose, so the close proceeds since e.Cancel was left false.
            if (!viewModel.HasUnsavedChanges)
            {
                return;
            }

            // Unsaved changes: prompt Cancel/Proceed.
            e.Cancel = true;
            // Pause auto-save while the prompt is open so a save cannot change the unsaved state
            // underneath the answer.
            viewModel.PauseAutoSave();

            if (await viewModel.ConfirmDiscardUnsavedChangesAsync(false))
            {
                _isClosing = true;
                Close();
            }
            else
            {
                // The user chose Cancel, so the window stays open and auto-save picks up where it
                // left off.
                viewModel.ResumeAutoSave();
            }
        }
    }

    /// <summary>
    /// The view model is disposed only after the window has actually closed, never when a close was
    /// cancelled.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        (DataContext as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Each matched shortcut sets Handled before awaiting so the key does not reach other handlers.
    /// </summary>
    private async void OnShortcutKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+F9 — run the auto-sort coordinator.
        if (e.Key == Key.F9 && e.KeyModifiers == KeyModifiers.Control)
        {
            e.Handled = true;
            await App.Services!.GetRequiredService<AutoSortCoordinator>().RunAsync();
            return;
        }

        // Ctrl+F10 — Dice Roll.
        if (e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Control)
        {
            e.Handled = true;
            await App.Services!.GetRequiredService<SolraNexEditorViewModel>().RollTheDiceAsync();
            return;
        }

        // Ctrl+F11 — Show Remote Check toggle.
        if (e.Key == Key.F11 && e.KeyModifiers == KeyModifiers.Control)
        {
            e.Handled = true;
            var settings = App.Services!.GetRequiredService<SettingsViewModel>();
            settings.ShowRemoteCheck = !settings.ShowRemoteCheck;
            return;
        }

        // Ctrl+F12 — Show Export toggle.
        if (e.Key == Key.F12 && e.KeyModifiers == KeyModifiers.Control)
        {
            e.Handled = true;
            var editor = App.Services!.GetRequiredService<SolraNexEditorViewModel>();
            editor.ShowExport = !editor.ShowExport;
            return;
        }
    }

    // The unit tools run their coordinator the way Ctrl+F9 runs Auto Sort.
    private async void OnEraseAllSoundsClick(object? sender, RoutedEventArgs e) =>
        await App.Services!.GetRequiredService<EraseUnitCoordinator>().RunAsync();

    private async void OnCleanUpFileNamesClick(object? sender, RoutedEventArgs e) =>
        await App.Services!.GetRequiredService<TidyNamesCoordinator>().RunAsync();

    private async void OnUpdateUnitFirmwareClick(object? sender, RoutedEventArgs e) =>
        await App.Services!.GetRequiredService<UnitFirmwareCoordinator>().RunAsync();

    private async void OnUpdateRemoteFirmwareClick(object? sender, RoutedEventArgs e) =>
        await App.Services!.GetRequiredService<RemoteUpdateCoordinator>().RunAsync();

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Any modifier breaks the sequence, so Ctrl+F9 and similar shortcuts never count toward
        // it.
        if (e.KeyModifiers != KeyModifiers.None)
        {
            _wordingCheatProgress = 0;
            return;
        }

        if (e.Key == WordingCheatCode[_wordingCheatProgress])
        {
            _wordingCheatProgress++;
        }
        else
        {
            // A wrong key that is itself Up restarts at step 1, or stays at step 2 after Up Up, so
            // Up Up Up Down... still matches from the later Ups.
            _wordingCheatProgress = e.Key != Key.Up ? 0 : (_wordingCheatProgress == 2 ? 2 : 1);
        }

        if (_wordingCheatProgress < WordingCheatCode.Length)
        {
            return;
        }

        _wordingCheatProgress = 0;

        var settingsService = App.Services!.GetRequiredService<ISettingsService>();
        // Toggles the current wording, so entering the code twice returns to the previous setting.
        var enableLoadouts = !Wording.UseLoadouts;

        Wording.Set(enableLoadouts);
        // Persisted as well as applied, so the choice survives a restart.
        settingsService.Current.UseLoadoutWording = enableLoadouts;
        settingsService.Save();

        await App.Services!.GetRequiredService<IInputDialogService>().ShowAlertAsync(
            enableLoadouts ? "Cheat Code Accepted" : "Cheat Code Reversed",
            enableLoadouts
                ? "Loadouts are back. Enter the same code again to switch to Playlists."
                : "Back to the official name. Enter the same code again to undo.");
    }
}
