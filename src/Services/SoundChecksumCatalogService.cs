/*
 * Downloads the index, then each named list in turn, and parses every list into entries tagged
 * with the producer taken from its file name. Any failing request throws out of FetchAsync, so one
 * bad list loses the whole catalog.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>
/// Fetches every producer's checksum list from BELTELIX's server and merges them: <c>GET /checksums/index.json</c>
/// names the lists (e.g. <c>["sndsumlex3.csv"]</c>), each list is <c>GET /checksums/{name}</c>, a CSV with the header
/// <c>FileName,Size,Sha256,ModifiedAt,AudioSha256</c>.
/// </summary>
public sealed class SoundChecksumCatalogService : ISoundChecksumCatalogService
{
    private readonly HttpClient _http = Http.New(TimeSpan.FromSeconds(30));

    public async Task<SoundChecksumCatalog> FetchAsync(CancellationToken cancellationToken = default)
    {
        if (Http.ServerPath("/checksums/index.json") is not { } index)
        {
            throw new HttpRequestException("No checksum server is configured.");
        }

        var entries = new List<SoundChecksumEntry>();
        // A null index body is treated as an empty list.
        foreach (var name in await _http.GetFromJsonAsync<string[]>(index, cancellationToken) ?? [])
        {
            // The list name is escaped as a single path segment and resolved against the index's
            // server.
            var csv = await _http.GetStringAsync(new Uri(index, "/checksums/" + Uri.EscapeDataString(name)), cancellationToken);
            entries.AddRange(Parse(ProducerOf(name), csv));
        }

        return new SoundChecksumCatalog(entries);
    }

    /// <summary>"sndsumlex3.csv" is producer "lex".</summary>
    private static string ProducerOf(string listName)
    {
        var stem = Path.GetFileNameWithoutExtension(listName);
        if (stem.StartsWith("sndsum", StringComparison.OrdinalIgnoreCase))
        {
            stem = stem["sndsum".Length..];
        }

        // Trailing digits are dropped, e.g. "sndsumlex3" becomes "lex3" and then "lex".
        return stem.TrimEnd("0123456789".ToCharArray());
    }

    private static IEnumerable<SoundChecksumEntry> Parse(string producer, string csv)
    {
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0)
        {
            yield break;
        }

        // Columns are found by header name, in any order and any case; a missing column gives
        // index -1, which Cell turns into an empty string.
        var header = lines[0].Split(',').Select(h => h.Trim()).ToList();
        int Column(string name) => header.FindIndex(h => h.Equals(name, StringComparison.OrdinalIgnoreCase));
        int file = Column("FileName"), size = Column("Size"), sha = Column("Sha256"), modified = Column("ModifiedAt"), audio = Column("AudioSha256");
        foreach (var line in lines.Skip(1))
        {
            var cells = line.Split(',');
            string Cell(int i) => i >= 0 && i < cells.Length ? cells[i].Trim() : string.Empty;
            // Rows without a file name, or with a size that isn't an integer, are skipped
            // silently.
            if (Cell(file).Length == 0 || !long.TryParse(Cell(size), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytes))
            {
                continue;
            }

            // An empty AudioSha256 cell becomes null, while an empty Sha256 stays an empty string.
            yield return new SoundChecksumEntry(producer, Cell(file), bytes, Cell(sha), Cell(modified), Cell(audio) is { Length: > 0 } a ? a : null);
        }
    }
}
