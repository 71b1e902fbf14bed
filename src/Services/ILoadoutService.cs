/*
 * Contract for managing a device's saved loadouts under a destination root: listing, name
 * validation, saving, renaming, deleting, pruning auto-saved ones, revealing a folder, and moving
 * loadouts through zip archives by export, inspection and import.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public interface ILoadoutService
{
    Task<IReadOnlyList<LoadoutInfo>> ListAsync(string destinationRoot);

    /// <summary>
    /// ValidateName returns a nullable string, as do RenameAsync, DeleteAsync and ShowInFolder.
    /// </summary>
    string? ValidateName(string name);

    Task<LoadoutSaveResult> SaveAsync(
        ConnectedDevice device,
        string destinationRoot,
        string folderName,
        string displayName,
        string? note,
        bool isAutoSaved,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken = default);

    Task<string?> RenameAsync(string destinationRoot, LoadoutInfo loadout, string newName);

    Task<string?> DeleteAsync(string destinationRoot, LoadoutInfo loadout);

    /// <summary>
    /// keep is the count of auto-saved loadouts to retain, and protectedFolderPath may name one
    /// folder to spare or be null.
    /// </summary>
    Task PruneAutoSavedAsync(string destinationRoot, int keep, string? protectedFolderPath);

    string? ShowInFolder(string folderPath);

    Task<LoadoutOperationResult> ExportAsync(
        LoadoutInfo loadout,
        string zipPath,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lets a caller examine a zip's contents before ImportAsync brings it in.
    /// </summary>
    Task<LoadoutArchiveInspection> InspectArchiveAsync(string zipPath);

    Task<LoadoutOperationResult> ImportAsync(
        string zipPath,
        string destinationRoot,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken = default);
}
