/*
 * Contract for restoring a device from a backup root: inspect it for a preview, build a plan, or
 * run it with progress.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public interface IRestoreService
{
    Task<RestorePreview> InspectAsync(ConnectedDevice device, string backupRootPath);

    Task<RestorePlan> PlanAsync(ConnectedDevice device, string backupRootPath);

    /// <summary>
    /// Checks several backup roots at once and returns the subset that match the device, as a set
    /// of paths.
    /// </summary>
    Task<IReadOnlySet<string>> FindMatchingAsync(
        ConnectedDevice device,
        IReadOnlyList<string> backupRootPaths,
        CancellationToken cancellationToken = default);

    Task<RestoreResult> RunAsync(ConnectedDevice device, string backupRootPath, IProgress<BackupProgress>? progress);
}
