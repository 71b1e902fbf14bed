using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SelsaRa.App.Views;

/// <summary>A yes/no question: true only through the confirm button, false on Cancel, Escape or close.</summary>
public partial class ConfirmDialog : Window
{
    public ConfirmDialog() => InitializeComponent();

    /// <summary>
    /// Call this before showing the dialog; it sets the window title, the message and the confirm
    /// button's label.
    /// </summary>
    public void Configure(string title, string message, string confirmButtonText)
    {
        Title = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmButtonText;
    }

    /// <summary>
    /// Escape gives the same false result as Cancel.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close(false);
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    private void OnConfirm(object? sender, RoutedEventArgs e) => Close(true);

    /// <summary>
    /// Focus is placed once the window has opened, so it starts on the confirm button.
    /// </summary>
    private void OnOpened(object? sender, EventArgs e) => ConfirmButton.Focus();
}
