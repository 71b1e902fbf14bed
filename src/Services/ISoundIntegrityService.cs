/*
 * Contract for checking a device's sounds against a checksum catalog, with progress reporting and
 * cancellation.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public interface ISoundIntegrityService
{
    Task<SoundIntegrityReport> CheckAsync(
        ConnectedDevice device,
        SoundChecksumCatalog catalog,
        IProgress<SoundCheckProgress>? progress,
        CancellationToken cancellationToken);
}
