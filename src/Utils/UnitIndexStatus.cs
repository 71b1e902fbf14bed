using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// What the inspection reports about one inserted unit's on-unit text index files:
/// presence and counts only.
/// </summary>
public sealed record UnitIndexStatus(
    bool SoundsListPresent,
    int SoundsListSounds,
    bool OrderedListPresent,
    int OrderedListSounds,
    int OrderedListCategories,
    bool OrderedListEndsCleanly,
    bool PlaylistPresent,
    int PlaylistCategories,
    OrderedListCheck? Check = null,
    SoundsListCrcState Crc = SoundsListCrcState.NotChecked,
    SoundsListBinStatus? Bin = null);

/// <summary>
/// Comparison of the ordered index predicted from the playlist and sounds list against
/// the one on the unit.
/// </summary>
public sealed record OrderedListCheck(
    int ExpectedLines,
    int PlaylistLines,
    int? WouldStopAtPlaylistLine,
    int? ActualLines,
    int? FirstDifferentLine);
