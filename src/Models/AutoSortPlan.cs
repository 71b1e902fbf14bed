/*
 * Data shapes for planning and reporting an automatic sort of sound files: moves from source to
 * destination paths, matches found by fuzzy name or by checksum, per-outcome counts, folders to
 * create, and a result record with moved and removed counts, failure messages and playlist rebuild
 * status.
 */
namespace SelsaRa.App.Models;



public sealed record AutoSortMove(string SourcePath, string DestinationPath);

public sealed record AutoSortFuzzyMatch(string SourcePath, string MatchedName, string DestinationFolder);

public sealed record ChecksumIdentity(string Producer, string CatalogFileName);

public sealed record AutoSortChecksumMatch(string SourcePath, string CatalogFileName, string DestinationFolder);

/// <summary>
/// Every property is required and init-only, so a plan must be filled in a single object
/// initializer and its properties cannot be reassigned afterwards.
/// </summary>
public sealed class AutoSortPlan
{
    public required IReadOnlyList<AutoSortMove> Moves { get; init; }

    public required int TotalSoundFiles { get; init; }

    public required int MatchedCount { get; init; }

    public required int UnsortedCount { get; init; }

    public required int AmbiguousCount { get; init; }

    public required IReadOnlyList<AutoSortFuzzyMatch> FuzzyMatches { get; init; }

    public required IReadOnlyList<AutoSortChecksumMatch> ChecksumMatches { get; init; }

    public required IReadOnlyList<string> UnresolvedFiles { get; init; }

    public required int AlreadyInPlaceCount { get; init; }

    public required int RenamedCount { get; init; }

    public required IReadOnlyList<string> FoldersToCreate { get; init; }
}

public sealed record AutoSortResult(
    int FilesMoved,
    IReadOnlyList<string> Failures,
    int FoldersRemoved,
    bool PlaylistRebuilt,
    string? PlaylistError);
