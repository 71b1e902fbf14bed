/*
 * Looks up the firmware published for a unit model and downloads it into a "firmware" folder under
 * the app-data directory, checking its SHA-256 before handing it on. LookupAsync builds the
 * request path from the model and passes the shared fetch helper a test that the returned info
 * must pass. StageAsync takes an info from such a lookup. It writes the download, closes the file,
 * reads it back to hash it, and returns either the staged file or a message for the user. Both
 * calls share one HttpClient, so each request gets the same 30-second limit.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>
/// Looks up the unit's firmware on BELTELIX's server (<c>GET /firmware/unit/{model}.json</c>:
/// <c>{"model","version","sha256","release","url","fileName"}</c>) and downloads the file, checking its SHA-256.
/// </summary>
public sealed class UnitFirmwareService : IUnitFirmwareService
{
    /// <summary>
    /// Web defaults match camelCase JSON names without regard to case, and the enum converter lets
    /// the "model" field arrive as a name string and parse into DeviceModel.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerOptions.Web) { Converters = { new JsonStringEnumConverter() } };

    private readonly HttpClient _http = Http.New(TimeSpan.FromSeconds(30));

    public async Task<UnitFirmwareLookup> LookupAsync(DeviceModel model, CancellationToken cancellationToken)
    {
        // The info is accepted only when version, hash, URL and file name are all non-empty and
        // the model matches the one asked for, so a file served for another model is turned away.
        var (status, info, message) = await RemoteFirmwareService.FetchFirmwareInfoAsync<UnitFirmwareInfo>(_http, $"/firmware/unit/{model}.json", Json,
            i => i is { Version.Length: > 0, Sha256.Length: > 0, Url.Length: > 0, FileName.Length: > 0 } && i.Model == model, cancellationToken);
        return new UnitFirmwareLookup(status, info, message);
    }

    public async Task<UnitFirmwareStageResult> StageAsync(UnitFirmwareInfo info, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var folder = Directory.CreateDirectory(Path.Combine(AppDataPaths.GetAppDataDirectory(), "firmware")).FullName;
        // Only the last segment of the server's file name is kept, so the file lands directly in
        // the firmware folder; a file with the same name there is overwritten by File.Create.
        var path = Path.Combine(folder, Path.GetFileName(info.FileName));
        try
        {
            // The write stream has to be closed before the file is reopened for hashing, so that
            // the hash covers everything written.
            await using (var file = File.Create(path))
            {
                await Http.DownloadAsync(_http, info.Url, file, progress, cancellationToken);
            }

            string sha256;
            await using (var file = File.OpenRead(path))
            {
                sha256 = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken));
            }

            // ToHexString gives upper-case hex, and the comparison ignores case, so a lower-case
            // hash from the server still matches.
            if (sha256.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return new UnitFirmwareStageResult(new StagedUnitFirmware(path, sha256), null);
            }

            // A file that fails the check is removed, so only checked firmware is left behind
            // under that name.
            File.Delete(path);
            return new UnitFirmwareStageResult(null, "The downloaded firmware didn't pass its check (SHA-256 mismatch). Try again.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A TaskCanceledException while the caller's token is not cancelled comes from the
            // client's timeout and becomes a message. Cancellation by the caller is passed on as
            // an exception.
            return new UnitFirmwareStageResult(null, "The firmware couldn't be downloaded: " + ex.Message);
        }
    }
}
