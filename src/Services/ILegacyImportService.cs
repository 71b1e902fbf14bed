/*
 * Contract for importing a scanned legacy unit's sounds into a destination sounds root, following
 * an import plan and a device audio spec, with progress and cancellation.
 */
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

public interface ILegacyImportService
{
    Task<LegacyImportResult> ImportAsync(
        LegacyUnitScan scan,
        LegacyImportPlan plan,
        string destinationSoundsRoot,
        DeviceAudioSpec spec,
        IProgress<LegacyImportProgress>? progress,
        CancellationToken cancellationToken);
}
