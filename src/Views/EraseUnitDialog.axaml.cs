using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SelsaRa.App.Views;

public partial class EraseUnitDialog : Window
{
    private readonly TaskCompletionSource<(bool Proceed, bool BackUpFirst, bool DeleteScripts)> decision = new();
    private readonly CancellationTokenSource cancelSource = new();
    private bool busy;

    public EraseUnitDialog()
    {
        InitializeComponent();
        CancelButton.Click += OnCancelClick;
        EraseButton.Click += OnEraseClick;
        CancelBackupButton.Click += OnCancelProgressClick;
        OkButton.Click += OnOkClick;
        KeyDown += OnKeyDown;
        Closing += OnClosing;
    }

    /// <summary>Token the caller passes into RunOperationAsync so a running operation can abort.</summary>
    public CancellationToken CancelToken => cancelSource.Token;

    public bool IsCancelling => cancelSource.IsCancellationRequested;

    /// <summary>
    /// Indeterminate bar, no detail, no cancel and no keep-connected note, yet closing is still
    /// blocked.
    /// </summary>
    public void ShowAnalyzing(string headline) => ShowProgress(null, headline, string.Empty, false, null);

    /// <summary>First screen, right after the new unit is confirmed connected. Window stays
    ///  closable — Cancel and the X both just report "don't erase" back to the caller.</summary>
    public void ShowConfirm(string title, string text, string note, string backupNote, string? scriptsLabel)
    {
        busy = false;
        ProgressPanel.IsVisible = false;
        ResultText.IsVisible = false;
        OkButton.IsVisible = false;
        CancelBackupButton.IsVisible = false;
        ConfirmTitle.Text = title;
        ConfirmText.Text = text;
        ConfirmNote.Text = note;
        // An empty note hides the line rather than leaving a blank gap.
        ConfirmNote.IsVisible = note.Length > 0;
        BackupNote.Text = backupNote;
        ScriptsCheckBox.IsVisible = scriptsLabel is not null;
        ScriptsCheckBox.Content = scriptsLabel;
        ConfirmPanel.IsVisible = true;
        CancelButton.IsVisible = true;
        EraseButton.IsVisible = true;
        CancelButton.Focus();
    }

    /// <summary>The user's answer from the Confirm screen: whether to go ahead at all, whether a
    ///  backup should be made first (only true when the backup checkbox was left ticked), and
    ///  whether the scripts should be deleted too (only when that checkbox is shown and ticked).</summary>
    public Task<(bool Proceed, bool BackUpFirst, bool DeleteScripts)> WaitForDecisionAsync() => decision.Task;

    /// <summary>Shows the progress panel. The cancel button is only offered when allowCancel is
    ///  set; the window can't be closed while this panel is up.</summary>
    public void ShowProgress(double? percent, string headline, string detail, bool allowCancel, string? keepOpenNote = "Please keep your unit connected until this finishes.")
    {
        // Setting busy here makes OnClosing refuse every close and OnKeyDown ignore Esc until
        // ShowResult or ShowConfirm clears it.
        busy = true;
        ConfirmPanel.IsVisible = false;
        ResultText.IsVisible = false;
        CancelButton.IsVisible = false;
        EraseButton.IsVisible = false;
        OkButton.IsVisible = false;
        ProgressPanel.IsVisible = true;

        Progress.IsIndeterminate = percent is null;
        if (percent is { } p) Progress.Value = p;
        // Once cancel is requested, later progress updates still refresh the bar and detail but
        // leave the headline alone.
        if (!cancelSource.IsCancellationRequested)  // "Cancelling…" set by the cancel button would otherwise get clobbered
            HeadlineText.Text = headline;
        DetailText.Text = detail;
        // A null note hides the line entirely, and so does an empty one.
        KeepOpenText.Text = keepOpenNote ?? string.Empty;
        KeepOpenText.IsVisible = !string.IsNullOrEmpty(keepOpenNote);
        // A new progress update always hides any stall hint, so ShowStallHint has to be called
        // again after each update if it should stay.
        HintText.IsVisible = false;
        CancelBackupButton.IsVisible = allowCancel;
    }

    /// <summary>Hint under the progress bar, e.g. when progress seems stuck. Only the hint is
    ///  made visible; the progress panel stays as it is.</summary>
    public void ShowStallHint(string text)
    {
        HintText.Text = text;
        HintText.IsVisible = true;
    }

    public void ShowResult(string message)
    {
        // Clearing busy lets OK, Esc or the X close the window again.
        busy = false;
        ConfirmPanel.IsVisible = false;
        ProgressPanel.IsVisible = false;
        CancelButton.IsVisible = false;
        EraseButton.IsVisible = false;
        CancelBackupButton.IsVisible = false;
        ResultText.Text = message;
        ResultText.IsVisible = true;
        OkButton.IsVisible = true;
        OkButton.Focus();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Scripts count only while their checkbox is shown, so a ticked but hidden box reports false.
    /// A second click is ignored because the decision can only be set once.
    /// </summary>
    private void OnEraseClick(object? sender, RoutedEventArgs e) =>
        decision.TrySetResult(
            (true, BackupCheckBox.IsChecked == true, ScriptsCheckBox.IsVisible && ScriptsCheckBox.IsChecked == true));

    private void OnOkClick(object? sender, RoutedEventArgs e) => Close();

    private void OnCancelProgressClick(object? sender, RoutedEventArgs e)
    {
        CancelBackupButton.IsEnabled = false;
        CancelBackupButton.Content = "Cancelling…";
        HeadlineText.Text = "Cancelling… your unit has not been changed";
        // Cancellation is one-way. The button stays disabled and IsCancelling stays true for the
        // life of this dialog, since the source is never reset.
        cancelSource.Cancel();
    }

    private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape && !busy)
            Close();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // While an operation is running, ignore the X / Esc; otherwise a window closed without
        // an answer means "don't erase".
        if (busy)
        {
            e.Cancel = true;
            return;
        }
        // Reached from Cancel, Esc or the X while idle. TrySetResult keeps an earlier Erase answer
        // if one was already given, so closing after the result screen doesn't overwrite it.
        decision.TrySetResult((false, false, false));
    }
}
