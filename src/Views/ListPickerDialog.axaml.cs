/*
 * Shows a list of strings in a window that closes with the selected string as its result, or with
 * null on Cancel or Escape; call Configure before showing it.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;

namespace SelsaRa.App.Views;

public partial class ListPickerDialog : Window
{
    public ListPickerDialog() => InitializeComponent();

    public void Configure(string title, string description, IReadOnlyList<string> options)
    {
        Title = title;
        DescriptionText.Text = description;
        // Empty or null descriptions hide the text block rather than leaving a blank gap.
        DescriptionText.IsVisible = !string.IsNullOrEmpty(description);
        OptionsList.ItemsSource = options;
    }

    private void CancelClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e) => Close(null);

    private void ConfirmClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e) => ConfirmSelection();

    private void OptionsListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection disables the button again.
        ConfirmButton.IsEnabled = OptionsList.SelectedItem is not null;
    }

    private void OptionsListDoubleTapped(object? sender, TappedEventArgs e) => ConfirmSelection();

    private void WindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close(null);
        }
    }

    private void ConfirmSelection()
    {
        // With no string selected the window stays open, so confirming without a selection does
        // nothing.
        if (OptionsList.SelectedItem is string selected)
        {
            Close(selected);
        }
    }
}
