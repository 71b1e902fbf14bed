/*
 * Drives a rename workflow through swappable screens in one window. ShowAnalyzing and ShowProgress
 * show a progress panel, ShowConfirm shows a preview with a Rename button, and ShowResult shows a
 * final message with OK. The caller awaits WaitForDecisionAsync, which yields (true, backup
 * checkbox state) on Rename or (false, false) once the window closes. The locked flag, set by
 * progress screens and cleared by the confirm and result screens, blocks both Escape and closing.
 * The cancel button only signals CancelToken, so the caller must watch it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SelsaRa.App.Views;

public partial class TidyNamesDialog : Window
{
    /// <summary>
    /// Completed with TrySetResult, so only the first outcome counts: closing after Rename keeps
    /// the (true, …) result.
    /// </summary>
    private readonly TaskCompletionSource<(bool ok, bool backup)> completion = new();
    private readonly CancellationTokenSource cancel = new();
    private bool locked;

    public CancellationToken CancelToken => cancel.Token;
    public bool IsCancelling => cancel.IsCancellationRequested;

    /// <summary>
    /// Passes a null percent, which gives an indeterminate bar, and a null note, which hides the
    /// keep-open text.
    /// </summary>
    public void ShowAnalyzing(string headline) => ShowProgress(null, headline, string.Empty, false, null);

    public void ShowConfirm(string title, string text, string summary, IReadOnlyList<string> previewLines, string note, string backupNote)
    {
        locked = false;
        ConfirmPanel.IsVisible = true;
        ProgressPanel.IsVisible = false;
        KeepOpenText.IsVisible = false;
        CancelBackupButton.IsVisible = false;
        ResultText.IsVisible = false;
        OkButton.IsVisible = false;
        ConfirmTitle.Text = title;
        ConfirmText.Text = text;
        SummaryText.Text = summary;
        PreviewList.ItemsSource = previewLines;
        // Both the label and the list are hidden when there are no preview lines.
        PreviewLabel.IsVisible = PreviewList.IsVisible = previewLines.Count > 0;
        ConfirmNote.Text = note;
        ConfirmNote.IsVisible = note.Length > 0;
        BackupNote.Text = backupNote;
        CancelButton.IsVisible = true;
        RenameButton.IsVisible = true;
        RenameButton.Focus();
    }

    public Task<(bool ok, bool backup)> WaitForDecisionAsync() => completion.Task;

    public void ShowProgress(double? percent, string headline, string detail, bool allowCancel, string? keepOpenNote = "Please keep your unit connected until this finishes.")
    {
        locked = true;
        ConfirmPanel.IsVisible = false;
        ResultText.IsVisible = false;
        CancelButton.IsVisible = false;
        RenameButton.IsVisible = false;
        OkButton.IsVisible = false;
        ProgressPanel.IsVisible = true;
        Progress.IsIndeterminate = percent == null;
        if (percent is { } value) Progress.Value = value;
        // Once cancel is requested, the headline stays on the "Cancelling…" text set by
        // CancelBackup_Click and later progress updates do not overwrite it.
        if (!cancel.IsCancellationRequested) HeadlineText.Text = headline;
        DetailText.Text = detail;
        KeepOpenText.Text = keepOpenNote ?? string.Empty;
        // Passing null or an empty string hides the note; omitting the argument shows the default
        // note.
        KeepOpenText.IsVisible = !string.IsNullOrEmpty(keepOpenNote);
        // Every progress update hides the stall hint, so ShowStallHint must be called again after
        // ShowProgress if the hint should remain.
        HintText.IsVisible = false;
        CancelBackupButton.IsVisible = allowCancel;
    }

    public void ShowStallHint(string text)
    {
        HintText.Text = text;
        HintText.IsVisible = true;
    }

    public void ShowResult(string message)
    {
        locked = false;
        ConfirmPanel.IsVisible = false;
        ProgressPanel.IsVisible = false;
        CancelButton.IsVisible = false;
        RenameButton.IsVisible = false;
        CancelBackupButton.IsVisible = false;
        KeepOpenText.IsVisible = false;
        ResultText.Text = message;
        ResultText.IsVisible = true;
        OkButton.IsVisible = true;
        OkButton.Focus();
    }

    public TidyNamesDialog() => InitializeComponent();

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Rename does not close the window; the caller goes on to drive it with the progress and
    /// result screens.
    /// </summary>
    private void Rename_Click(object? sender, RoutedEventArgs e) => completion.TrySetResult((true, BackupCheckBox.IsChecked == true));
    private void Ok_Click(object? sender, RoutedEventArgs e) => Close();
    private void CancelBackup_Click(object? sender, RoutedEventArgs e)
    {
        // The button is disabled so it cannot be clicked again; the token is cancelled only after
        // the UI shows the cancelling state.
        CancelBackupButton.IsEnabled = false;
        CancelBackupButton.Content = "Cancelling…";
        HeadlineText.Text = "Cancelling… no file has been renamed";
        cancel.Cancel();
    }

    private void Window_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape && !locked) Close();
    }

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (locked)
        {
            // Vetoes every close while locked, including the title-bar close button.
            e.Cancel = true;
            return;
        }

        // Has no effect if Rename already completed the task.
        completion.TrySetResult((false, false));
    }
}
