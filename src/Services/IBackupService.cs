/*
 * Contract for backing up a connected device, with optional progress reporting and cancellation.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public interface IBackupService
{
    /// <summary>
    /// includeModelAndTimestamp is chosen per call here, while RunToFolderAsync instead takes the
    /// exact target folder to write into.
    /// </summary>
    Task<BackupResult> RunAsync(
        ConnectedDevice device,
        string destinationRoot,
        bool includeModelAndTimestamp,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken = default);

    Task<BackupResult> RunToFolderAsync(
        ConnectedDevice device,
        string targetFolder,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken = default);
}
