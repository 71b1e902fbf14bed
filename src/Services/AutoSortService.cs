using System.Net.Http;
using System.Text.Json;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services;

/// <summary>Reorganises a device's sound files into folders, and keeps PlayList.txt in step with where
/// the files actually live.</summary>
public sealed class AutoSortService : IAutoSortService, IDisposable
{
    /// <summary>The endpoint the BELTELIX sound library is exported from, with each sound's category
    /// and sub-category.</summary>
    private const string LibraryEndpoint = "https://www.gofoxpro.com/cart/1/get/export-sound-library";

    private static readonly HashSet<string> SoundFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".fxp", ".16b", ".24b", ".32b", ".xfp",
    };

    private readonly IPlaylistService _playlist;
    private readonly HttpClient _http = Http.New(TimeSpan.FromSeconds(12));

    /// <summary>Last known-good copy of the library, saved after each successful load and reused
    /// whenever the download fails or comes back empty.</summary>
    private static readonly string LibraryCachePath = Path.Combine(AppDataPaths.GetAppDataDirectory(), "sound-library-cache.json");

    public AutoSortService(IPlaylistService playlistService) { _playlist = playlistService; }

    public async Task<SoundLibraryLoadResult> LoadLibraryAsync()
    {
        try
        {
            var json = await _http.GetStringAsync(LibraryEndpoint);
            var fresh = Parse(json);
            // An empty result is treated like a failed download. The cache is never overwritten
            // with an empty library, so the last good copy survives.
            if (fresh.Count > 0)
            {
                SaveCache(fresh);
                return new SoundLibraryLoadResult(fresh, "live BELTELIX sound library", null);
            }
            return await LoadFromCacheAsync("the sound library came back empty");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return await LoadFromCacheAsync(ex.Message);
        }
    }

    private static void SaveCache(IReadOnlyList<SoundLibraryEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(AppDataPaths.GetAppDataDirectory());
            using var stream = File.Create(LibraryCachePath);
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });
            writer.WriteStartObject();
            writer.WriteString("fetchedUtc", DateTime.UtcNow);
            writer.WriteStartArray("entries");
            foreach (var entry in entries)
            {
                writer.WriteStartObject();
                writer.WriteString("FileName", entry.FileName);
                writer.WriteString("Category", entry.Category);
                writer.WriteString("SubCategory", entry.SubCategory);
                writer.WriteString("DisplayName", entry.DisplayName);
                writer.WriteString("Producer", entry.Producer);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best-effort cache; never let this break a successful load */ }
    }

    private static (List<SoundLibraryEntry>? Entries, DateTime FetchedUtc) ReadCache()
    {
        try
        {
            if (!File.Exists(LibraryCachePath)) return (null, default);
            using var doc = JsonDocument.Parse(File.ReadAllText(LibraryCachePath));
            var root = doc.RootElement;
            // A cache without a readable timestamp is still used, and it is labelled with the
            // current time.
            var fetched = root.TryGetProperty("fetchedUtc", out var fetchedProperty) && fetchedProperty.TryGetDateTime(out var dt) ? dt.ToUniversalTime() : DateTime.UtcNow;
            var list = new List<SoundLibraryEntry>();
            foreach (var el in root.GetProperty("entries").EnumerateArray())
                list.Add(new SoundLibraryEntry(Str(el, "FileName"), Str(el, "Category"), Str(el, "SubCategory"), Str(el, "DisplayName"), Str(el, "Producer")));
            return (list, fetched);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or KeyNotFoundException) { return (null, default); }
    }

    /// <summary>Parses the export endpoint's JSON: a top-level array with one object per library entry.
    /// Only entries whose <c>Active</c> is "1" are kept; <c>LibraryId</c> is stored as the producer.</summary>
    private static List<SoundLibraryEntry> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("unexpected response shape");
        var result = new List<SoundLibraryEntry>();
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            // "1" is compared as text. Str returns a number's raw text, so both 1 and "1" pass.
            if (Str(el, "Active").Trim() != "1") continue;
            result.Add(new SoundLibraryEntry(
                Str(el, "FileName").Trim(),
                Str(el, "Category").Trim(),
                Str(el, "SubCategory").Trim(),
                Str(el, "DisplayName").Trim(),
                Str(el, "LibraryId").Trim()));
        }
        return result;
    }

    /// <summary>A JSON property as a string: numbers come back as their raw text, anything other than a
    /// string or number as empty.</summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v)
            ? v.ValueKind switch { JsonValueKind.String => v.GetString() ?? string.Empty, JsonValueKind.Number => v.GetRawText(), _ => string.Empty }
            : string.Empty;

    /// <summary>Falls back to the saved copy of the library, or reports an error when there is none.</summary>
    private async Task<SoundLibraryLoadResult> LoadFromCacheAsync(string downloadError)
    {
        var (cached, fetchedUtc) = ReadCache();
        // An empty cached list counts as no cache, so the caller gets the error instead of an
        // empty library.
        if (cached is not null && cached.Count > 0)
            return new SoundLibraryLoadResult(cached, $"cached copy from {fetchedUtc.ToLocalTime():g} (couldn't refresh: {downloadError})", null);
        return new SoundLibraryLoadResult(null, string.Empty, $"Couldn't load the BELTELIX sound library ({downloadError}), and there's no saved copy to fall back on. Check your internet connection and try again.");
    }

    public AutoSortPlan BuildPlan(ConnectedDevice device, IReadOnlyList<SoundLibraryEntry> library, AutoSortMode mode = AutoSortMode.Species, SoundChecksumCatalog? checksums = null, IProgress<string>? status = null)
    {
        // The trailing separator makes the prefix test match only inside the "ProHunt Imported"
        // folder, not a sibling whose name merely starts the same way. The equality test in each
        // filter below catches the folder path itself.
        var importedRoot = Path.Combine(device.SoundsPath, "ProHunt Imported") + Path.DirectorySeparatorChar;
        var eligible = device.EnumerateSoundFiles().Where(path =>
            !path.StartsWith(importedRoot, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(path + Path.DirectorySeparatorChar, importedRoot, StringComparison.OrdinalIgnoreCase)).ToList();
        var existingFiles = Directory.Exists(device.SoundsPath)
            ? Directory.EnumerateFiles(device.SoundsPath, "*", SearchOption.AllDirectories)
                .Where(path => !path.StartsWith(importedRoot, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(path + Path.DirectorySeparatorChar, importedRoot, StringComparison.OrdinalIgnoreCase)).ToList()
            : new List<string>();
        var allFolders = Directory.Exists(device.SoundsPath)
            ? Directory.EnumerateDirectories(device.SoundsPath, "*", SearchOption.AllDirectories)
                .Where(path => !path.StartsWith(importedRoot, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(path + Path.DirectorySeparatorChar, importedRoot, StringComparison.OrdinalIgnoreCase)).ToList()
            : new List<string>();
        // The first build places files by name only.
        var plan = AutoSortPlanner.Build(device.SoundsPath, eligible, existingFiles, allFolders, library, mode);

        if (checksums is null) return plan;

        // Checksum identification runs only for files the name match left unresolved. The plan is
        // rebuilt only if that found something, with the same inputs plus the identities.
        var identities = IdentifyByChecksum(plan.UnresolvedFiles, checksums, status);
        if (identities.Count == 0) return plan;
        return AutoSortPlanner.Build(device.SoundsPath, eligible, existingFiles, allFolders, library, mode, identities);
    }

    /// <summary>Reads the actual contents of what the file-name match couldn't place, so a renamed copy
    /// still resolves to its real identity in BELTELIX's checksum lists. An .fxp file is only hashed when
    /// its byte count appears in the list at all; other sound files are always hashed.</summary>
    private static Dictionary<string, IReadOnlyList<ChecksumIdentity>> IdentifyByChecksum(IReadOnlyList<string> unresolved, SoundChecksumCatalog checksums, IProgress<string>? status)
    {
        var identities = new Dictionary<string, IReadOnlyList<ChecksumIdentity>>(StringComparer.OrdinalIgnoreCase);
        var candidates = unresolved.Where(path => SoundFileExtensions.Contains(Path.GetExtension(path))).ToList();

        for (var i = 0; i < candidates.Count; i++)
        {
            var path = candidates[i];
            var extension = Path.GetExtension(path);
            try
            {
                var isRaw = !extension.Equals(".fxp", StringComparison.OrdinalIgnoreCase);
                // For .fxp files, the size lookup is a cheap filter: a file whose byte count isn't
                // in the catalogue can't match, so it is never read.
                if (!isRaw && checksums.FindBySize(extension, new FileInfo(path).Length).Count == 0) continue;
                status?.Report($"Identifying renamed sounds by checksum… ({i + 1} of {candidates.Count})");
                // The audio-data hash is only computed for non-.fxp files, and only when the list
                // has audio hashes to compare against.
                var useAudioHash = isRaw && checksums.AudioHashCount > 0;
                var (hash, audioHash) = FxpChecksum.ComputeBoth(path, useAudioHash, CancellationToken.None, _ => { });
                var hits = checksums.FindByHash(hash);
                // The whole-file hash is tried first. The audio-data hash is a fallback for raw
                // files whose bytes differ only outside the audio data.
                if (hits.Count == 0 && audioHash is not null)
                    hits = checksums.FindByAudioHash(audioHash);
                if (hits.Count > 0)
                    identities[path] = hits.Select(entry => new ChecksumIdentity(entry.Producer, entry.FileName)).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorLog.Write("Auto Sort: couldn't read a file to identify it by checksum", ex);
            }
        }
        return identities;
    }

    /// <summary>Moves the originals and then rebuilds PlayList.txt from the committed disk state, so the
    /// two are never left out of step if a move fails partway.</summary>
    public AutoSortResult Execute(ConnectedDevice device, AutoSortPlan plan, IProgress<int>? progress = null)
    {
        var errors = new List<string>();
        var touchedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var moved = 0;
        // The count is taken before any move so that VerifyResult can compare totals. A value of
        // -1 means it couldn't be counted, and the comparison is then skipped.
        var countBefore = CountAllFiles(device);

        // Captures each file's size before its move so the verifier below can confirm the moved copy
        // on disk still matches (a straight move shouldn't change it).
        var moves = new List<(string OldPath, string NewPath, long Size)>();

        for (var i = 0; i < plan.Moves.Count; i++)
        {
            var move = plan.Moves[i];
            try
            {
                var folder = Path.GetDirectoryName(move.DestinationPath)!;
                Directory.CreateDirectory(folder);
                var destination = move.DestinationPath;
                // When the planned name is already taken, a free name is chosen at move time. The
                // set of taken names is read fresh from the folder, since earlier moves in this
                // loop may have filled it.
                if (File.Exists(destination))
                {
                    var taken = new HashSet<string>(Directory.EnumerateFiles(folder), StringComparer.OrdinalIgnoreCase);
                    destination = Path.Combine(folder, AutoSortPlanner.NextFreeName(folder, Path.GetFileName(destination), taken));
                }
                // The size is read before the move. If the source is missing, the error is caught
                // below, and the move is neither recorded nor counted.
                var size = new FileInfo(move.SourcePath).Length;
                File.Move(move.SourcePath, destination);
                moves.Add((move.SourcePath, destination, size));
                // Only the source folder is recorded. A successful move can only empty the folder
                // it came from.
                touchedFolders.Add(Path.GetDirectoryName(move.SourcePath)!);
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors.Add(Path.GetFileName(move.SourcePath) + ": " + ex.Message);
            }
            // With zero moves this division never runs, because the loop body is never entered.
            // The value goes from about 100/n up to 100; for example, with 3 moves it reports 33,
            // 66 and 100.
            progress?.Report((i + 1) * 100 / plan.Moves.Count);
        }

        // Pruning runs after all moves and before the playlist rebuild, so the rebuilt
        // PlayList.txt never lists a folder this pass removed.
        var foldersRemoved = PruneEmptyFolders(device.SoundsPath, touchedFolders);

        var playlistWritten = false;
        string? playlistError = null;
        try
        {
            // The playlist is rebuilt from what is on disk, not from the plan. Moves that failed
            // are therefore reflected as they actually stand.
            var nodes = _playlist.BuildFromDevice(device);
            _playlist.Save(device, nodes);
            // Keeps a local copy of the rebuilt PlayList.txt as well.
            _playlist.StashLocalCopy(device);
            playlistWritten = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            playlistError = ex.Message;
        }

        // This runs whether or not the playlist write succeeded, because the files have moved
        // either way.
        device.InvalidateSoundListCache();

        VerifyResult(device, moves, countBefore, moved, errors.Count);

        return new AutoSortResult(moved, errors, foldersRemoved, playlistWritten, playlistError);
    }

    private static int CountAllFiles(ConnectedDevice device)
    {
        // Files the playlist save may create or rewrite are left out of the count. Otherwise a
        // pure move pass could look like it changed the file total.
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.Combine(device.SoundsPath, device.Profile.OrderedListFileName),
            Path.Combine(device.SoundsPath, device.Profile.SoundsListCrcFileName),
            device.PlaylistPath,
        };
        try
        {
            return Directory.EnumerateFiles(device.SoundsPath, "*", SearchOption.AllDirectories).Count(path => !skip.Contains(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Auto Sort verify (counting files)", ex);
            return -1;
        }
    }

    /// <summary>Records a short pass/fail summary of the result in the verification log: where every
    /// moved file actually ended up, whether the total file count is unchanged, and whether the rebuilt
    /// PlayList.txt still resolves.</summary>
    private void VerifyResult(ConnectedDevice device, List<(string OldPath, string NewPath, long Size)> moves, int countBefore, int moved, int errorCount)
    {
        try
        {
            var problems = new List<string>();
            foreach (var (oldPath, newPath, size) in moves)
            {
                if (!File.Exists(newPath)) problems.Add($"missing after move: {newPath}");
                else if (new FileInfo(newPath).Length != size) problems.Add($"size changed ({size} -> {new FileInfo(newPath).Length}): {newPath}");
                if (File.Exists(oldPath)) problems.Add($"still at old path: {oldPath}");
            }

            var countAfter = CountAllFiles(device);
            // The counts are compared only when both are non-negative, so a failed count is never
            // reported as a changed file count.
            if (countBefore >= 0 && countAfter >= 0 && countBefore != countAfter)
                problems.Add($"file count changed {countBefore} -> {countAfter}");

            var rebuilt = _playlist.Load(device);
            if (rebuilt.UnresolvedFileNames.Count > 0)
                problems.Add($"{rebuilt.UnresolvedFileNames.Count} PlayList.txt entries don't resolve to a real file/folder");

            OperationVerifyLog.Record("Auto Sort", problems.Count == 0,
                $"{moved} moved, {errorCount} failed, files before/after {countBefore}/{countAfter}, " +
                (problems.Count == 0 ? "no problems found" : $"{problems.Count} problems"));

            // Each problem is also logged on its own, not just counted in the summary above.
            foreach (var problem in problems.Take(200))
                OperationVerifyLog.Record("Auto Sort detail", false, problem);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Auto Sort verify", ex);
        }
    }

    /// <summary>Removes the folders this pass left empty, walking up from each touched folder toward
    /// (but never removing) the sounds root.</summary>
    private static int PruneEmptyFolders(string rootFolder, HashSet<string> touchedFolders)
    {
        // Trimming the trailing separator lets the root comparison below match whether or not the
        // sounds path was given with one. The StartsWith check stops the upward walk once it
        // leaves the sounds tree, so nothing outside it is ever deleted.
        var rootFull = Path.GetFullPath(rootFolder).TrimEnd(Path.DirectorySeparatorChar);
        var removed = 0;
        // Start from the deepest folders that were touched and walk upward.
        foreach (var start in touchedFolders.OrderByDescending(path => path.Length))
        {
            var current = start;
            while (!string.IsNullOrEmpty(current) &&
                   !string.Equals(Path.GetFullPath(current).TrimEnd(Path.DirectorySeparatorChar), rootFull, StringComparison.OrdinalIgnoreCase) &&
                   Path.GetFullPath(current).StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A folder that is already gone, for example removed while walking up from a
                    // sibling, is skipped by moving on to its parent rather than ending the walk.
                    if (!Directory.Exists(current)) { current = Path.GetDirectoryName(current); continue; }
                    if (Directory.EnumerateFileSystemEntries(current).Any()) break; // not empty, stop here
                    Directory.Delete(current, recursive: false);
                    removed++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Any folder that can't be read or deleted ends the walk for this start folder
                    // only. The other touched folders are still tried.
                    break;
                }
                current = Path.GetDirectoryName(current);
            }
        }
        return removed;
    }

    public void Dispose() => _http.Dispose();
}
