namespace SelsaRa.App.Services;

/// <summary>
/// Abstracts the platform folder and file dialogs so view models can ask for paths without holding
/// a window reference. Every method reports cancellation as null, so callers must treat null as "do
/// nothing".
/// </summary>
public interface IFolderPickerService
{
    /// <summary>Returns the chosen folder path, or null if cancelled.</summary>
    Task<string?> PickFolderAsync(string title, string? startFolderPath = null);

    /// <summary>
    /// Shows an open-file dialog and returns the chosen file's path, or null if
    /// cancelled.
    /// </summary>
    Task<string?> PickFileAsync(
        string title,
        string? startFolderPath = null,
        IReadOnlyList<string>? extensionFilter = null,
        string filterName = "Sound files");

    /// <summary>
    /// Shows a save-file dialog and returns the chosen file's path, or null if cancelled.
    /// </summary>
    Task<string?> PickSaveFileAsync(
        string title,
        string suggestedFileName,
        string extension,
        string filterName,
        string? startFolderPath = null);
}
