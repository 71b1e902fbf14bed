/*
 * Decides whether a newer program version exists by fetching a small JSON release record from the
 * configured server and comparing it with this assembly's version. CheckAsync works through its
 * cases in order: the debug switch, a missing server path (NotConfigured), then the request.
 * Network errors, timeouts, bad JSON and unparsable versions all end as Failed, with no details.
 * TryOpenDownloadPage hands a URL to the operating system's default handler and reports only
 * whether that worked.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>
/// Asks BELTELIX's server for the latest program version (<c>GET /update/latest.json</c>:
/// <c>{"version","url","published"}</c>) and compares it with this program's own.
/// </summary>
public sealed class UpdateCheckService : IUpdateCheckService
{
    private readonly HttpClient _http = Http.New(TimeSpan.FromSeconds(12));

    public async Task<UpdateCheckResult> CheckAsync()
    {
        // The fake-update switch shows the banner without asking the server.
        if (DebugSwitches.FakeUpdate)
        {
            // No request is made, so the URL and publish date stay null; only the status and the
            // version string are filled in.
            return new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, "99.0.0", null, null);
        }

        // A null server path means no server is configured, which is reported apart from a failed
        // check.
        if (Http.ServerPath("/update/latest.json") is not { } url)
        {
            return new UpdateCheckResult(UpdateCheckStatus.NotConfigured, null, null, null);
        }

        try
        {
            var latest = await _http.GetFromJsonAsync<LatestRelease>(url, JsonSerializerOptions.Web);
            // Version.TryParse needs at least major.minor in plain numbers, so "2" or "v2.1" ends
            // as Failed, just like a missing version does.
            if (latest?.Version is null || !Version.TryParse(latest.Version, out var published))
            {
                return new UpdateCheckResult(UpdateCheckStatus.Failed, null, null, null);
            }

            var own = typeof(UpdateCheckService).Assembly.GetName().Version ?? new Version(0, 0);
            // The published version must be strictly greater. An equal version, or an older one on
            // the server, reports UpToDate.
            return new UpdateCheckResult(
                Normalize(published) > Normalize(own) ? UpdateCheckStatus.UpdateAvailable : UpdateCheckStatus.UpToDate,
                latest.Version,
                latest.Url,
                latest.Published);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // TaskCanceledException here covers the 12-second client timeout.
            return new UpdateCheckResult(UpdateCheckStatus.Failed, null, null, null);
        }
    }

    public bool TryOpenDownloadPage(string url)
    {
        try
        {
            // Shell execute lets the OS open the URL with its default handler. The returned
            // process, which may be null, is only disposed, and the call counts as a success
            // either way.
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Missing parts count as 0, so 1.2 and 1.2.0.0 compare equal.</summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// Every field is nullable, so fields missing from the JSON arrive as null rather than failing
    /// the read.
    /// </summary>
    private sealed record LatestRelease(string? Version, string? Url, string? Published);
}
