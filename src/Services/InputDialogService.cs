/*
 * Opens the app's modal dialogs, each owned by the desktop main window, and turns what they close
 * with into typed results. Every method builds a fresh dialog, hands its arguments to that
 * dialog's Configure, then awaits ShowDialog. WaitDialog serves two prompts. A null context puts
 * it in time mode, and only the first returned pair is kept. A play-for context makes it return
 * its whole list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;
using SelsaRa.App.Views;

namespace SelsaRa.App.Services;

/// <summary>
/// Opens each prompt as a dialog owned by the main window and returns what the dialog closes with.
/// </summary>
public sealed class InputDialogService : IInputDialogService
{
    /// <summary>
    /// Resolved on each call, so opening a dialog before the main window exists throws
    /// InvalidOperationException instead of showing an unowned window.
    /// </summary>
    private static Window Owner =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow
        ?? throw new InvalidOperationException("The main window isn't open.");

    public Task<string?> ShowTextInputAsync(string title, string description, string confirmButtonText,
        string? initialValue = null, int? maxLength = null, bool isFolderName = false)
    {
        var dialog = new TextInputDialog();
        // A null initial value becomes an empty string, so Configure always receives text.
        dialog.Configure(title, description, confirmButtonText, initialValue ?? string.Empty, maxLength, isFolderName);
        // Resolves to whatever string the dialog closes with; a close with no result gives null,
        // string's default.
        return dialog.ShowDialog<string?>(Owner);
    }

    public Task<bool> ShowConfirmAsync(string title, string message, string confirmButtonText)
    {
        var dialog = new ConfirmDialog();
        dialog.Configure(title, message, confirmButtonText);
        // A close without a result resolves to false, bool's default, so dismissing the window
        // counts as not confirmed.
        return dialog.ShowDialog<bool>(Owner);
    }

    public Task<bool> ShowAcknowledgeAsync(string title, string message, string checkboxText, string confirmButtonText)
    {
        var dialog = new AcknowledgeDialog();
        dialog.Configure(title, message, checkboxText, confirmButtonText);
        // Same rule as the confirm dialog: only a close with true counts as acknowledged.
        return dialog.ShowDialog<bool>(Owner);
    }

    public Task ShowAlertAsync(string title, string message)
    {
        var dialog = new AlertDialog();
        dialog.Configure(title, message);
        return dialog.ShowDialog(Owner);
    }

    public Task ShowScriptAnalysisAsync(string title, ScriptAnalysis analysis)
    {
        var dialog = new ScriptAnalysisDialog();
        dialog.Configure(title, analysis);
        return dialog.ShowDialog(Owner);
    }

    public async Task<(string Unit, int Amount)?> ShowWaitDialogAsync(string? initialUnit = null, int? initialAmount = null,
        string confirmButtonText = "Add")
    {
        var dialog = new WaitDialog();
        // The null context puts WaitDialog in time mode, with the unit and amount as starting
        // values.
        dialog.Configure(initialUnit, initialAmount, confirmButtonText, null);
        // Time mode always closes with exactly one (unit, amount) pair.
        var result = await dialog.ShowDialog<List<(string Unit, int Amount)>?>(Owner);
        // A null or empty list gives null; otherwise only the first pair is returned, e.g. [("s",
        // 5)] gives ("s", 5).
        return result is { Count: > 0 } ? result[0] : null;
    }

    public async Task<IReadOnlyList<(string Link, int Mode)>?> ShowPlayForDialogAsync(PlayForContext context)
    {
        var dialog = new WaitDialog();
        // Passing a context and no starting values switches the same dialog to play-for mode.
        dialog.Configure(null, null, "Add", context);
        // The dialog's (Unit, Amount) list comes back typed as (Link, Mode). Tuple element names
        // don't change the type, and List<T> is an IReadOnlyList<T>, so the result converts as it
        // is.
        return await dialog.ShowDialog<List<(string Unit, int Amount)>?>(Owner);
    }

    public Task<FadeResult?> ShowFadeDialogAsync(FadeContext context)
    {
        var dialog = new FadeDialog();
        dialog.Configure(context);
        return dialog.ShowDialog<FadeResult?>(Owner);
    }

    public Task<int?> ShowPitchDialogAsync(string title, string description, string note, int min, int max, int initial,
        string confirmText)
    {
        var dialog = new PitchDialog();
        dialog.Configure(title, description, note, min, max, initial, confirmText);
        // min, max and initial go to the dialog unchanged; a close without a value gives null.
        return dialog.ShowDialog<int?>(Owner);
    }

    /// <summary>A choice from a list: the list picker shows one option per row, whatever buttonsPerRow asks.</summary>
    public Task<string?> ShowChoiceDialogAsync(string title, string description, IReadOnlyList<string> options,
        int? buttonsPerRow = null) => ShowListPickerAsync(title, description, options);

    public Task<string?> ShowListPickerAsync(string title, string description, IReadOnlyList<string> options)
    {
        var dialog = new ListPickerDialog();
        dialog.Configure(title, description, options);
        // Resolves to the chosen option string, or null when the dialog closes without a choice.
        return dialog.ShowDialog<string?>(Owner);
    }
}
