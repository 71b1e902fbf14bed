using SelsaRa.App.Utils;

namespace SelsaRa.App.Models;

/// <summary>
/// The merged set of every producer's checksum rows (the reference sets),
/// indexed along the four lookup strategies the matcher tries.
/// Read-only after construction; index keys are ordinal (case-insensitive for
/// names/extensions, exact for size).
/// </summary>
public sealed class SoundChecksumCatalog
{
    /// <summary>
    /// Shared empty result returned on every miss, so callers get an empty list rather than null
    /// and no allocation happens per lookup.
    /// </summary>
    private static readonly IReadOnlyList<SoundChecksumEntry> Empty = Array.Empty<SoundChecksumEntry>();
    private readonly Dictionary<string, List<SoundChecksumEntry>> _byName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed on lower-cased extension plus exact byte size; FindBySize lower-cases its argument the
    /// same way, so ".WAV" and ".wav" land in one bucket.
    /// </summary>
    private readonly Dictionary<(string Ext, long Size), List<SoundChecksumEntry>> _byExtSize = new();
    private readonly Dictionary<string, List<SoundChecksumEntry>> _byHash = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<SoundChecksumEntry>> _byAudioHash = new(StringComparer.OrdinalIgnoreCase);

    public SoundChecksumCatalog(IEnumerable<SoundChecksumEntry> entries)
    {
        var exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int count = 0, audioCount = 0;
        var all = new List<SoundChecksumEntry>();
        foreach (var e in entries)
        {
            all.Add(e);
            count++;
            if (e.AudioSha256 is not null) audioCount++;
            var ext = Path.GetExtension(e.FileName);
            exts.Add(ext);

            // Name variants: as-shipped, the 2-letter prefix stripped
            // ("AA 2010 ALASKAN.WAV" → "2010 ALASKAN.WAV"), and sanitized forms (for
            // CSVs that carry raw device names with unsafe chars instead of 8.3
            // FAT-sanitized ones — keeps the lookup robust to that variance).
            var stripped = FileNamePrefixStripper.Strip(e.FileName);
            // Distinct collapses variants that coincide, so an entry is added at most once per
            // name key even when stripping or sanitizing changes nothing.
            foreach (var variant in new[]
            {
                e.FileName, stripped,
                DeviceFileNameValidator.SanitizeFileName(e.FileName),
                DeviceFileNameValidator.SanitizeFileName(stripped),
            }.Distinct(StringComparer.OrdinalIgnoreCase))
                Add(_byName, variant, e);

            // Entries with no extension are indexed under an empty-string extension.
            Add(_byExtSize, (ext.ToLowerInvariant(), e.Size), e);
            Add(_byHash, e.Sha256, e);
            // Rows without an audio hash stay out of this index, so FindByAudioHash never matches
            // them.
            if (e.AudioSha256 is not null) Add(_byAudioHash, e.AudioSha256, e);
        }
        // Entries keeps input order, including duplicate rows, which each also appear in every
        // index they share a key with.
        Entries = all;
        Count = count;
        AudioHashCount = audioCount;
        Extensions = exts;
    }

    public IReadOnlyList<SoundChecksumEntry> Entries { get; }
    public int Count { get; }
    /// <summary>Rows that carried a trusted audio-data hash.</summary>
    public int AudioHashCount { get; }
    /// <summary>Distinct file extensions present (.txt included, for the diagnosis).</summary>
    public IReadOnlySet<string> Extensions { get; }

    /// <summary>
    /// Lookup is case-insensitive and exact otherwise; the variants are computed from catalog rows
    /// only, so callers pass the device name as-is.
    /// </summary>
    public IReadOnlyList<SoundChecksumEntry> FindByName(string deviceFileName) =>
        _byName.TryGetValue(deviceFileName, out var l) ? l : Empty;

    public IReadOnlyList<SoundChecksumEntry> FindBySize(string extension, long size) =>
        _byExtSize.TryGetValue((extension.ToLowerInvariant(), size), out var l) ? l : Empty;

    public IReadOnlyList<SoundChecksumEntry> FindByHash(string sha256) =>
        _byHash.TryGetValue(sha256, out var l) ? l : Empty;

    public IReadOnlyList<SoundChecksumEntry> FindByAudioHash(string audioSha256) =>
        _byAudioHash.TryGetValue(audioSha256, out var l) ? l : Empty;

    private static void Add<TKey>(Dictionary<TKey, List<SoundChecksumEntry>> index, TKey key, SoundChecksumEntry entry)
        where TKey : notnull
    {
        // Creates the bucket on first use; lists keep insertion order, so earlier rows come first
        // in results.
        if (!index.TryGetValue(key, out var list)) index[key] = list = new List<SoundChecksumEntry>();
        list.Add(entry);
    }
}
