/*
 * Contract for fetching the sound checksum catalog, with optional cancellation.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public interface ISoundChecksumCatalogService
{
    Task<SoundChecksumCatalog> FetchAsync(CancellationToken cancellationToken = default);
}
