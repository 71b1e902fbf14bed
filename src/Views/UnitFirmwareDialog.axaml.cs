/*
 * Drives a firmware update through one window whose controls are swapped by ShowBusy, ShowOffer
 * and ShowResult. The caller awaits WaitForStartAsync, which yields true when Start is clicked and
 * false when the window closes first. Only ShowBusy can set the locked flag, which blocks Escape
 * and closing. Any close that is allowed also cancels CancelToken, so the caller's running work
 * sees the window is gone.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SelsaRa.App.Views;

public partial class UnitFirmwareDialog : Window
{
    private readonly TaskCompletionSource<bool> completion = new();
    private readonly CancellationTokenSource cancel = new();
    private bool locked;

    public CancellationToken CancelToken => cancel.Token;

    /// <summary>Returns true when the user starts the update, false when the dialog is closed.</summary>
    public Task<bool> WaitForStartAsync() => completion.Task;

    /// <summary>Busy screen with optional progress; a locked screen cannot be closed.</summary>
    public void ShowBusy(string headline, string detail, double? percent = null, bool locked = false)
    {
        // The field is qualified because the parameter has the same name.
        this.locked = locked;
        HeadlineText.Text = headline;
        DetailText.Text = detail;
        TipText.IsVisible = false;
        Progress.IsVisible = true;
        Progress.IsIndeterminate = percent == null;
        if (percent is { } value) Progress.Value = value;
        // A locked busy screen has no Cancel button, so the user has no way to leave it.
        CancelButton.IsVisible = !locked;
        StartButton.IsVisible = false;
        OkButton.IsVisible = false;
    }

    /// <summary>Offers to start the update.</summary>
    public void ShowOffer(string headline, string detail, string buttonText)
    {
        locked = false;
        HeadlineText.Text = headline;
        DetailText.Text = detail;
        TipText.IsVisible = true;
        Progress.IsVisible = false;
        CancelButton.IsVisible = true;
        StartButton.Content = buttonText;
        StartButton.IsVisible = true;
        OkButton.IsVisible = false;
        StartButton.Focus();
    }

    /// <summary>Final screen, optionally with the tip.</summary>
    public void ShowResult(string headline, string message, bool showTip = false)
    {
        locked = false;
        HeadlineText.Text = headline;
        DetailText.Text = message;
        TipText.IsVisible = showTip;
        Progress.IsVisible = false;
        CancelButton.IsVisible = false;
        StartButton.IsVisible = false;
        OkButton.IsVisible = true;
        OkButton.Focus();
    }

    public UnitFirmwareDialog() => InitializeComponent();

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
    private void Ok_Click(object? sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Start does not close the window; the caller switches it to a busy screen.
    /// </summary>
    private void Start_Click(object? sender, RoutedEventArgs e) => completion.TrySetResult(true);

    private void Window_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Escape goes through Close, so Window_Closing still completes the task and cancels the
        // token.
        if (e.Key == Avalonia.Input.Key.Escape && !locked) Close();
    }

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (locked)
        {
            e.Cancel = true;
            return;
        }

        // Has no effect if Start already set true.
        completion.TrySetResult(false);
        // Runs on every allowed close, including OK on the result screen after a finished update.
        cancel.Cancel();
    }
}
