using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SelsaRa.App.Views;

/// <summary>A small modal for choosing a pitch value within given bounds.</summary>
public partial class PitchDialog : Window
{
    public PitchDialog()
    {
        InitializeComponent();
    }

    /// <summary>Sets the prompt, the optional note, the bounds and the initial pitch.</summary>
    public void Configure(string title, string message, string note, int min, int max, int initial, string confirmText)
    {
        Title = title;
        MessageText.Text = message;
        // Null is accepted for the note and shown as empty; the note row is hidden whenever there
        // is no note.
        NoteText.Text = note ?? string.Empty;
        NoteText.IsVisible = !string.IsNullOrEmpty(note);
        ConfirmButton.Content = confirmText;
        PitchPicker.Configure(min, max, initial);
    }

    /// <summary>
    /// A null result tells the caller the dialog was dismissed, which is distinct from any chosen
    /// pitch.
    /// </summary>
    private void Cancel(object? sender, RoutedEventArgs e) => Close(null);
    private void Confirm(object? sender, RoutedEventArgs e) => Close(PitchPicker.Value);
    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Escape behaves like Cancel and returns null, not the current picker value.
        if (e.Key == Key.Escape)
            Close(null);
    }

    private void OnOpened(object? sender, EventArgs e) =>
        PitchPicker.Track.Focus(); // hand keyboard control to the picker's slider
}
