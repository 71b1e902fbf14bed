using System.IO;

namespace SelsaRa.App.Models;

/// <summary>
/// The concrete models this build knows how to drive.
/// </summary>
public static class DeviceProfileCatalog
{
    public static readonly DeviceProfile X360 = new()
    {
        Model = DeviceModel.X360,
        DisplayName = "BELTELIX X360",
        VolumeLabelHints = ["X360"],
        CapacityLimits = new DeviceCapacityLimits(
            MaxFiles: 2500,
            MaxPrimaryCategories: 100,
            MaxSubcategoriesPerCategory: 100,
            MaxSolraNexFiles: 500
        ),
        Features = new DeviceFeatures(
            SupportsDecoyOnOff: true,
            SupportsDecoyLedAndSpeed: true,
            SupportsAuxMode: true,
            SupportsIndividualSpeakers: true,
            SupportsSolraNex: true
        ),
        RadioChannel = new RadioChannelRange(Min: 0, Max: 7, Default: 5),
        RemoteFace = RemoteFace.Tx2000,
        RemoteSettings = RemoteSettingsLayout.X360,
        BlinksDecoyLedsDuringFirmwareUpdate = true
    };

    public static readonly DeviceProfile X48 = new()
    {
        Model = DeviceModel.X48,
        DisplayName = "BELTELIX X48",
        VolumeLabelHints = ["X48"],
        CapacityLimits = new DeviceCapacityLimits(
            MaxFiles: 2500,
            MaxPrimaryCategories: 100,
            MaxSubcategoriesPerCategory: 100,
            MaxSolraNexFiles: 500
        ),
        Features = new DeviceFeatures(
            SupportsDecoyOnOff: true,
            SupportsDecoyLedAndSpeed: false,
            SupportsAuxMode: true,
            SupportsIndividualSpeakers: false,
            SupportsSolraNex: true
        ),
        RadioChannel = new RadioChannelRange(Min: 0, Max: 7, Default: 5),
        RemoteFace = RemoteFace.Tx2000,
        RemoteSettings = RemoteSettingsLayout.X48
    };

    /// <summary>
    /// The order here is the match priority used by TryMatch.
    /// </summary>
    public static readonly IReadOnlyList<DeviceProfile> All = [X360, X48];

    /// <summary>
    /// Candidates are tried in the order of All, and the first match wins. Because hints are
    /// substrings, a label containing both "X360" and "X48" resolves to X360.
    /// </summary>
    public static bool TryMatch(DriveInfo drive, out DeviceProfile profile)
    {
        foreach (var candidate in All)
        {
            // A label match is rejected when the drive looks like a legacy unit, so that drive
            // falls through to the next candidate.
            if (!candidate.Matches(drive) || LooksLikeLegacyUnit(drive, candidate))
            {
                continue;
            }

            profile = candidate;
            return true;
        }

        // On failure the out value is null despite its non-nullable type. Callers must check the
        // return value before using it.
        profile = null!;
        return false;
    }

    // A legacy mass-storage unit carries "sound.db" or "foxdata.csv" at its root and has no
    // sounds folder of the candidate's layout; such a drive is not treated as this model.
    private static bool LooksLikeLegacyUnit(DriveInfo drive, DeviceProfile candidate)
    {
        // Either legacy marker file counts, but only when the candidate's sounds folder is absent.
        // A drive with the marker and the folder is still treated as this model.
        try
        {
            string root = drive.RootDirectory.FullName;
            return (File.Exists(Path.Combine(root, "sound.db"))
                    || File.Exists(Path.Combine(root, "foxdata.csv")))
                && !Directory.Exists(Path.Combine(root, candidate.SoundsFolderName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A volume that's flagged ready but vanished before the first top-level read —
            // fall back to the label marker alone rather than failing the whole match.
            return false;
        }
    }
}
