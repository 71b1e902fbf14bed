using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>Keeps the sound store's API key in a file in the app-data folder.</summary>
public sealed class SoundStoreCredentialStore : ISoundStoreCredentialStore
{
    private static string FilePath => Path.Combine(AppDataPaths.GetAppDataDirectory(), "soundstore.key");

    public string? LoadApiKey() =>
        File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() is { Length: > 0 } key ? key : null;

    public void SaveApiKey(string apiKey) => File.WriteAllText(FilePath, apiKey);

    public void Clear() => File.Delete(FilePath);
}
