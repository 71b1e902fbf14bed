/*
 * Groups a device's model, label, file limit and check results into one immutable record compared
 * by value.
 */
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Services
{
    /// <summary>
    /// The last four parameters are optional; omitted, VolumeDirty is NotAvailable and the rest
    /// null.
    /// </summary>
    public sealed record DeviceHealth(
        string Model,
        string VolumeLabel,
        int MaxFiles,
        DeviceUsageSnapshot? Usage,
        string? UsageError,
        bool? PlaylistExists,
        int? UnresolvedPlaylistEntries,
        int? IncompatibleFiles,
        DeviceHealSummary? Heal,
        VolumeDirtyState VolumeDirty = VolumeDirtyState.NotAvailable,
        UnitIndexStatus? UnitIndex = null,
        CardCheckResult? Card = null,
        FragmentationSummary? Fragmentation = null);
}
