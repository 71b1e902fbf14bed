/*
 * A modal confirmation that closes with true only through the confirm button, whose enabled state
 * follows the acknowledgement checkbox each time it changes; Cancel and Escape both close with
 * false.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SelsaRa.App.Views;

public partial class AcknowledgeDialog : Window
{
    public AcknowledgeDialog() => InitializeComponent();

    public void Configure(string title, string message, string checkboxText, string confirmButtonText)
    {
        Title = title;
        MessageText.Text = message;
        CheckText.Text = checkboxText;
        ConfirmButton.Content = confirmButtonText;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close(false);
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    private void OnConfirm(object? sender, RoutedEventArgs e) => Close(true);

    private void OnCheckChanged(object? sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so an indeterminate (null) checkbox counts as unticked and keeps
        // the button disabled.
        ConfirmButton.IsEnabled = AcknowledgeCheck.IsChecked == true;
    }
}
