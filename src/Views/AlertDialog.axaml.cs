/*
 * Shows a one-button message that closes without a result through OK, Escape or Enter, with OK
 * focused once the window opens.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SelsaRa.App.Views;

public partial class AlertDialog : Window
{
    public AlertDialog() => InitializeComponent();

    public void Configure(string title, string message)
    {
        Title = title;
        MessageText.Text = message;
    }

    /// <summary>
    /// Enter and Escape both dismiss, matching the OK button.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape || e.Key == Key.Enter)
        {
            Close();
        }
    }

    private void OnOkClick(object? sender, RoutedEventArgs e) => Close();

    private void OnOpened(object? sender, EventArgs e) => OkButton.Focus();
}
