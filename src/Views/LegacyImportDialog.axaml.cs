using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SelsaRa.App.Views;

/// <summary>
/// The offer to import an older unit's sounds: the question, then the import's progress, then its
/// result, all in one window that LegacyImportCoordinator moves through.
/// </summary>
public partial class LegacyImportDialog : Window
{
    private readonly TaskCompletionSource<bool> answer = new();
    private readonly CancellationTokenSource cancel = new();
    // Set while the import runs, so the window can't be closed halfway.
    private bool locked;

    public LegacyImportDialog() => InitializeComponent();

    public CancellationToken CancelToken => cancel.Token;
    public bool IsCancelling => cancel.IsCancellationRequested;

    /// <summary>Shows the question; true when the operator chooses Import, false on Cancel or close.</summary>
    public Task<bool> AskAsync(string title, string description, string footer)
    {
        QuestionTitle.Text = title;
        QuestionText.Text = description;
        FooterText.Text = footer;
        QuestionPanel.IsVisible = true;
        NoButton.IsVisible = true;
        ImportButton.IsVisible = true;
        ImportButton.Focus();
        return answer.Task;
    }

    public void ShowProgress(double? percent, string headline, string detail, bool showCancel)
    {
        // A copy's last progress reports can arrive after the result is shown; they don't bring the progress back.
        if (ResultText.IsVisible) return;
        locked = true;
        QuestionPanel.IsVisible = false;
        NoButton.IsVisible = false;
        ImportButton.IsVisible = false;
        ProgressPanel.IsVisible = true;
        Progress.IsIndeterminate = percent is null;
        if (percent is { } value) Progress.Value = value;
        HeadlineText.Text = headline;
        DetailText.Text = detail;
        HintText.IsVisible = false;
        CancelImportButton.IsVisible = showCancel;
    }

    public void SetElapsed(TimeSpan elapsed) => ElapsedText.Text = $"Elapsed {elapsed:h\\:mm\\:ss}";

    public void ShowStallHint(string text)
    {
        HintText.Text = text;
        HintText.IsVisible = true;
    }

    public void ShowResult(string message)
    {
        locked = false;
        // A question left open is answered no, so a caller waiting on it moves on.
        answer.TrySetResult(false);
        QuestionPanel.IsVisible = false;
        ProgressPanel.IsVisible = false;
        NoButton.IsVisible = false;
        ImportButton.IsVisible = false;
        CancelImportButton.IsVisible = false;
        ResultText.Text = message;
        ResultText.IsVisible = true;
        OkButton.IsVisible = true;
        OkButton.Focus();
    }

    private void No_Click(object? sender, RoutedEventArgs e) => Close();
    private void Import_Click(object? sender, RoutedEventArgs e) => answer.TrySetResult(true);
    private void Ok_Click(object? sender, RoutedEventArgs e) => Close();

    private void CancelImport_Click(object? sender, RoutedEventArgs e)
    {
        CancelImportButton.IsEnabled = false;
        CancelImportButton.Content = "Cancelling…";
        cancel.Cancel();
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !locked) Close();
    }

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (locked)
        {
            e.Cancel = true;
            return;
        }

        answer.TrySetResult(false);
    }
}
