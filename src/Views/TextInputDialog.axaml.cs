using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Views;

/// <summary>
/// Single-line text prompt. The window closes with the validated name as its dialog result,
/// or null on cancel.
/// </summary>
public partial class TextInputDialog : Window
{
    /// <summary>
    /// The name being edited, so an unchanged name is accepted (an in-place edit) while a
    /// changed one must still pass validation.
    /// </summary>
    private string? _originalName;
    /// <summary>
    /// Null means no length limit is enforced by the confirm checks.
    /// </summary>
    private int? _maxLength;
    private bool _isFolderName;

    public TextInputDialog()
    {
        InitializeComponent();
        CancelButton.Click += OnCancelClick;
        ConfirmButton.Click += OnConfirmClick;
        NameTextBox.KeyDown += OnNameBoxKeyDown;
        Opened += OnOpened;
    }

    /// <summary>
    /// The wording of the dialog is supplied by the caller.
    /// </summary>
    public void Configure(
        string title,
        string description,
        string confirmButtonText,
        string initialValue,
        int? maxLength = null,
        bool isFolderName = false)
    {
        Title = title;
        DescriptionText.Text = description;
        DescriptionText.IsVisible = !string.IsNullOrEmpty(description);
        ConfirmButton.Content = confirmButtonText;
        NameTextBox.Text = initialValue;
        _originalName = initialValue;
        _maxLength = maxLength;
        _isFolderName = isFolderName;
        // A null limit becomes 0, which the text box treats as no limit.
        NameTextBox.MaxLength = maxLength ?? 0;
    }

    /// <summary>Enter confirms, Escape cancels.</summary>
    private void OnNameBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape and Enter reuse the button handlers so keyboard and mouse follow the same
            // checks.
            OnCancelClick(null, new RoutedEventArgs());
        }
        else if (e.Key == Key.Enter)
        {
            OnConfirmClick(null, new RoutedEventArgs());
        }
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        // The name is trimmed before every check and before it is returned, so surrounding spaces
        // never reach the caller.
        var name = NameTextBox.Text?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ShowError("Enter a name.");
            return;
        }
        // Comparison is against the trimmed text, so an unchanged name skips the character check
        // even if it would fail it now.
        if (name != _originalName && NameValidator.HasDisallowedCharacters(name))
        {
            ShowError("No special characters allowed (e.g. . , + ~ # % { } $ ! ' @ ` = : * ? < > |).");
            return;
        }
        // The length limit applies even to an unchanged name, unlike the character rules.
        if (_maxLength is { } max && name.Length > max)
        {
            ShowError($"Keep the name to {max} characters or fewer.");
            return;
        }
        // Stricter rule for folder names, only applied when the name actually changed so an
        // existing name can still be kept as it is.
        if (name != _originalName &&
            _isFolderName && NameValidator.HasDisallowedFolderCharacters(name))
        {
            ShowError("Category names can only use letters, numbers, spaces, & and -.");
            return;
        }
        // Only a non-empty trimmed name that passed every check is returned; cancel returns null.
        Close(name);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    /// <summary>Selects the existing name on open, so typing replaces it (a rename intent).</summary>
    private void OnOpened(object? sender, EventArgs e)
    {
        NameTextBox.Focus();
        NameTextBox.SelectAll();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }
}
