/*
 * Contract for auto-sorting a device: load the sound library, build a plan from it, then pass that
 * plan to Execute.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public interface IAutoSortService
{
    Task<SoundLibraryLoadResult> LoadLibraryAsync();

    /// <summary>
    /// Mode defaults to Species, and the checksum catalog and status reporter may both be left
    /// null.
    /// </summary>
    AutoSortPlan BuildPlan(
        ConnectedDevice device,
        IReadOnlyList<SoundLibraryEntry> library,
        AutoSortMode mode = AutoSortMode.Species,
        SoundChecksumCatalog? checksums = null,
        IProgress<string>? status = null);

    AutoSortResult Execute(ConnectedDevice device, AutoSortPlan plan, IProgress<int>? progress = null);
}
