using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>
/// Modal prompts shown to the user. Every method that returns a nullable value uses null to mean
/// the dialog was cancelled, so callers must check for null before using the result.
/// </summary>
public interface IInputDialogService
{
    /// <summary>
    /// Returns the typed text, or null if cancelled.
    /// </summary>
    Task<string?> ShowTextInputAsync(
        string title,
        string description,
        string confirmButtonText,
        string? initialValue = null,
        int? maxLength = null,
        bool isFolderName = false);

    /// <summary>True if the user clicked Yes.</summary>
    Task<bool> ShowConfirmAsync(string title, string message, string confirmButtonText);

    /// <summary>
    /// Confirmation that also shows a checkbox with checkboxText; the bool result reports the
    /// outcome of the dialog.
    /// </summary>
    Task<bool> ShowAcknowledgeAsync(
        string title,
        string message,
        string checkboxText,
        string confirmButtonText);

    /// <summary>Simple dismiss-only message.</summary>
    Task ShowAlertAsync(string title, string message);

    /// <summary>
    /// Shows a read-only view of a ScriptAnalysis; the task completes when the dialog is closed.
    /// </summary>
    Task ShowScriptAnalysisAsync(string title, ScriptAnalysis analysis);

    /// <summary>
    /// Ask for a Wait duration. Returns null if the user cancels.
    /// </summary>
    Task<(string Unit, int Amount)?> ShowWaitDialogAsync(
        string? initialUnit = null,
        int? initialAmount = null,
        string confirmButtonText = "Add");

    /// <summary>
    /// Returns the chosen link and mode pairs, or null when cancelled. An empty list is a separate
    /// result from null.
    /// </summary>
    Task<IReadOnlyList<(string Link, int Mode)>?> ShowPlayForDialogAsync(PlayForContext context);

    /// <summary>
    /// Returns null when the fade dialog is cancelled.
    /// </summary>
    Task<FadeResult?> ShowFadeDialogAsync(FadeContext context);

    /// <summary>
    /// The pitch value is chosen within min and max, starting from initial; null means cancelled.
    /// </summary>
    Task<int?> ShowPitchDialogAsync(
        string title,
        string description,
        string note,
        int min,
        int max,
        int initial,
        string confirmText);

    /// <summary>
    /// Returns the chosen option, or null if cancelled.
    /// </summary>
    Task<string?> ShowChoiceDialogAsync(string title, string description, IReadOnlyList<string> options, int? buttonsPerRow = null);

    /// <summary>
    /// Returns the chosen option, or null if cancelled.
    /// </summary>
    Task<string?> ShowListPickerAsync(string title, string description, IReadOnlyList<string> options);
}
