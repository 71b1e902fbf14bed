/*
 * Contract for the sound store: log in, list purchased sound packs by API key, and download a pack
 * to a zip path.
 */
namespace SelsaRa.App.Services;

public interface ISoundStoreApiService
{
    Task<SoundStoreLoginResult> LoginAsync(string username, string password);

    Task<SoundStoreCollectionResult> GetPurchasedSoundPacksAsync(string apiKey);

    Task DownloadSoundPackAsync(string apiKey, string dlcId, string destinationZipPath, IProgress<double>? progress = null);
}
