using SelsaRa.App.Models;
using SelsaRa.App.Services;

namespace SelsaRa.App.Utils;

/// <summary>
/// Renames the unit's sound files to names the unit handles, updating scripts and the playlist.
/// </summary>
public static class UnitNameTidy
{
    private const string Issue = "Unit tools: erase, clean-up names, unit firmware, auto sort, import from an older unit, remote list check";

    public static NameTidyPlan BuildPlan(ConnectedDevice device) => throw new NotImplementedException(Issue);

    public static NameTidyResult Execute(ConnectedDevice device, NameTidyPlan plan, IPlaylistService playlistService, IProgress<NameTidyProgress>? progress) =>
        throw new NotImplementedException(Issue);
}
