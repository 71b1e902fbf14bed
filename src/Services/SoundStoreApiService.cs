/*
 * Wraps the store's endpoints in result objects instead of exceptions, except the download, which
 * lets transport errors and a missing server configuration throw. Every URL is built from the
 * configured server path, and the API key always goes as an escaped query parameter. Error text
 * comes from the envelope's detail when the body parses, and from a fixed message otherwise.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>
/// The BELTELIX sound store: <c>POST /api/login</c> (<c>{"username","password"}</c>) answers the API key,
/// <c>GET /api/soundpacks?api_key=…</c> the purchased packs, <c>GET /api/soundpacks/{dlc_id}/download?api_key=…</c>
/// a pack as a zip. Answers are wrapped in <c>{"type","data","errors":{"detail"}}</c>.
/// </summary>
public sealed class SoundStoreApiService : ISoundStoreApiService
{
    private const string NotConfigured = "The sound store isn't configured.";

    private readonly HttpClient _http = Http.New(TimeSpan.FromSeconds(30));

    public async Task<SoundStoreLoginResult> LoginAsync(string username, string password)
    {
        if (Http.ServerPath("/api/login") is not { } url)
        {
            return new SoundStoreLoginResult(false, null, NotConfigured);
        }

        try
        {
            using var response = await _http.PostAsJsonAsync(url, new { username, password });
            var answer = await ReadAsync<AccountInfo>(response);
            // Sign-in succeeds only with a success status and a non-empty key; a success status
            // without a key is still a refusal.
            return response.IsSuccessStatusCode && answer?.Data?.ApiKey is { Length: > 0 } key
                ? new SoundStoreLoginResult(true, key, null)
                : new SoundStoreLoginResult(false, null, answer?.Errors?.Detail ?? "The sign-in was refused.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Timeouts surface as TaskCanceledException, so they are reported as an unreachable
            // store.
            return new SoundStoreLoginResult(false, null, "Couldn't reach the sound store: " + ex.Message);
        }
    }

    public async Task<SoundStoreCollectionResult> GetPurchasedSoundPacksAsync(string apiKey)
    {
        if (Http.ServerPath("/api/soundpacks?api_key=" + Uri.EscapeDataString(apiKey)) is not { } url)
        {
            return new SoundStoreCollectionResult(false, [], NotConfigured);
        }

        try
        {
            using var response = await _http.GetAsync(url);
            // The body is read before the status is checked, so a 401 or 403 can still show the
            // store's detail.
            var answer = await ReadAsync<SoundPackStorageInfo>(response);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // CredentialRejected lets the caller tell a refused saved key apart from other
                // failures.
                return new SoundStoreCollectionResult(false, [], answer?.Errors?.Detail ?? "The sound store refused the saved sign-in.", CredentialRejected: true);
            }

            if (!response.IsSuccessStatusCode || answer?.Data is null)
            {
                return new SoundStoreCollectionResult(false, [], answer?.Errors?.Detail ?? $"The sound store answered {(int)response.StatusCode}.");
            }

            // A missing pack list becomes empty, and FileList is split on commas and line breaks
            // with blanks dropped, e.g. "a.wav, b.wav\n" gives two names.
            var packs = (answer.Data.SoundPacks ?? []).Select(p => new SoundPack(
                p.DlcId, p.PurchaseDate, p.InvoiceNumber, p.DownloadCount,
                (p.FileList ?? string.Empty).Split([',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))).ToList();
            return new SoundStoreCollectionResult(true, packs, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new SoundStoreCollectionResult(false, [], "Couldn't reach the sound store: " + ex.Message);
        }
    }

    public async Task DownloadSoundPackAsync(string apiKey, string dlcId, string destinationZipPath, IProgress<double>? progress = null)
    {
        var url = Http.ServerPath($"/api/soundpacks/{Uri.EscapeDataString(dlcId)}/download?api_key={Uri.EscapeDataString(apiKey)}")
                  ?? throw new HttpRequestException(NotConfigured);
        // File.Create replaces any existing file at the path before the download starts.
        await using var file = File.Create(destinationZipPath);
        // No cancellation token is passed, so the download runs until it finishes or fails.
        await Http.DownloadAsync(_http, url.ToString(), file, progress, CancellationToken.None);
    }

    /// <summary>The answer's envelope, or null when the body isn't one.</summary>
    private static async Task<ApiResponse<T>?> ReadAsync<T>(HttpResponseMessage response)
    {
        try
        {
            // An empty or non-JSON body gives null instead of throwing, so callers fall back to
            // their own messages.
            return await response.Content.ReadFromJsonAsync<ApiResponse<T>>();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
