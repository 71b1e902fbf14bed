/*
 * Contract for loading, saving and clearing the stored sound store API key.
 */
namespace SelsaRa.App.Services;

public interface ISoundStoreCredentialStore
{
    string? LoadApiKey();

    void SaveApiKey(string apiKey);

    void Clear();
}
