using System.Net.Http;

namespace SelsaRa.App.Utils;

/// <summary>
/// Where every HttpClient comes from. With SELSARA_SERVER_URL set, every request goes to that origin
/// (path and query kept).
/// </summary>
public static class Http
{
    public static HttpClient New(TimeSpan timeout) =>
        new(new RedirectHandler { InnerHandler = new HttpClientHandler() }) { Timeout = timeout };

    /// <summary>The origin requests are sent to, or null when SELSARA_SERVER_URL is unset.</summary>
    public static Uri? ServerUrl =>
        Uri.TryCreate(Environment.GetEnvironmentVariable("SELSARA_SERVER_URL"), UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>A path under the server's origin, or null when SELSARA_SERVER_URL is unset.</summary>
    public static Uri? ServerPath(string path) => ServerUrl is { } server ? new Uri(server, path) : null;

    /// <summary>Copies the answer to <paramref name="url"/> into <paramref name="destination"/>, reporting
    /// percent (0-100) when the server gives the length.</summary>
    public static async Task DownloadAsync(HttpClient http, string url, Stream destination, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            done += read;
            if (total > 0)
            {
                progress?.Report(done * 100d / total.Value);
            }
        }
    }

    private sealed class RedirectHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (ServerUrl is { } server && request.RequestUri is { IsAbsoluteUri: true } uri)
            {
                request.RequestUri = new UriBuilder(uri) { Scheme = server.Scheme, Host = server.Host, Port = server.Port }.Uri;
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
