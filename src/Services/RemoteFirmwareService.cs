using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;
using SelsaRa.App.Utils.RemoteFirmware;

namespace SelsaRa.App.Services;

/// <summary>
/// Looks up the TX2000 remote's firmware on BELTELIX's server (<c>GET /firmware/remote/{model}.json</c>:
/// <c>{"model","firmware","sha256","release","url"}</c>), downloads the Intel HEX file, checks its SHA-256
/// and turns it into the image the bootloader writes.
/// </summary>
public sealed class RemoteFirmwareService : IRemoteFirmwareService
{
    private readonly HttpClient _http = Http.New(TimeSpan.FromSeconds(30));

    public async Task<RemoteFirmwareLookup> LookupAsync(DeviceModel model, CancellationToken cancellationToken)
    {
        var (status, info, message) = await FetchFirmwareInfoAsync<RemoteFirmwareInfo>(_http, $"/firmware/remote/{model}.json",
            JsonSerializerOptions.Web, i => i is { Firmware.Length: > 0, Sha256.Length: > 0, Url.Length: > 0 }, cancellationToken);
        return new RemoteFirmwareLookup(status, info, message);
    }

    /// <summary>
    /// Reads a firmware description from the server: Available with the info when it is complete, NotAvailable when the
    /// server has none, Invalid when it is incomplete or unreadable, ServerUnreachable when there is no server to ask.
    /// </summary>
    internal static async Task<(RemoteFirmwareStatus Status, T? Info, string? Message)> FetchFirmwareInfoAsync<T>(HttpClient http, string path,
        JsonSerializerOptions json, Func<T, bool> isComplete, CancellationToken cancellationToken) where T : class
    {
        if (Http.ServerPath(path) is not { } url)
        {
            return (RemoteFirmwareStatus.ServerUnreachable, null, "No firmware server is configured.");
        }

        try
        {
            using var response = await http.GetAsync(url, cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return (RemoteFirmwareStatus.NotAvailable, null, null);
            }

            response.EnsureSuccessStatusCode();
            var info = await response.Content.ReadFromJsonAsync<T>(json, cancellationToken);
            return info is not null && isComplete(info)
                ? (RemoteFirmwareStatus.Available, info, null)
                : (RemoteFirmwareStatus.Invalid, null, "The firmware information from BELTELIX's server was incomplete.");
        }
        catch (JsonException)
        {
            return (RemoteFirmwareStatus.Invalid, null, "The firmware information from BELTELIX's server wasn't usable.");
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return (RemoteFirmwareStatus.ServerUnreachable, null, ex.Message);
        }
    }

    public async Task<StageResult> StageAsync(RemoteFirmwareInfo info, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        byte[] bytes;
        try
        {
            using var buffer = new MemoryStream();
            await Http.DownloadAsync(_http, info.Url, buffer, progress, cancellationToken);
            bytes = buffer.ToArray();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new StageResult(null, "The firmware couldn't be downloaded: " + ex.Message);
        }

        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return new StageResult(null, "The downloaded firmware didn't pass its check (SHA-256 mismatch). Try again.");
        }

        return StageHex(Encoding.ASCII.GetString(bytes), Enum.TryParse<DeviceModel>(info.Model, true, out var model) ? model : null, info.Firmware);
    }

    /// <summary>Stages a .hex file chosen on this computer; the version is the one the file carries.</summary>
    public static StageResult StageFile(string path, DeviceModel? model)
    {
        try
        {
            return StageHex(File.ReadAllText(path), model, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new StageResult(null, "The file couldn't be read: " + ex.Message);
        }
    }

    /// <summary>Parses Intel HEX text into the bootloader's image, refusing a file made for the other model.</summary>
    private static StageResult StageHex(string text, DeviceModel? model, string? version)
    {
        try
        {
            var records = IntelHexFile.Parse(text);
            var identity = FirmwareIdentity.Read(records);
            if (model is not null && identity.Model is not null && identity.Model != model.ToString())
            {
                return new StageResult(null, $"This firmware is for the {identity.Model} TX2000, not the {model} TX2000.");
            }

            return new StageResult(new StagedFirmware(RemoteProgramImage.FromRecords(records), version ?? identity.Version ?? string.Empty), null);
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            return new StageResult(null, "The firmware file isn't usable: " + ex.Message);
        }
    }
}
