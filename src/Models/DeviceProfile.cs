namespace SelsaRa.App.Models;

/// <summary>
/// Everything — names, limits, capabilities, where files live — that differs between
/// <see cref="DeviceModel"/> generations. Profiles are build-time constants.
/// </summary>
public sealed class DeviceProfile
{
    public required DeviceModel Model { get; init; }

    public required string DisplayName { get; init; }

    // Substrings of the volume label that identify this model.
    public required IReadOnlyList<string> VolumeLabelHints { get; init; }

    public required DeviceCapacityLimits CapacityLimits { get; init; }

    public required DeviceFeatures Features { get; init; }

    /// <summary>
    /// Not required; null when the model has no radio channel.
    /// </summary>
    public RadioChannelRange? RadioChannel { get; init; }

    public RemoteFace? RemoteFace { get; init; }

    public RemoteSettingsLayout? RemoteSettings { get; init; }

    // Whether the firmware blinks the decoy LEDs during firmware updates.
    public bool BlinksDecoyLedsDuringFirmwareUpdate { get; init; }

    // Per-format PCM limits for sound bank transfer.
    public DeviceAudioSpec AudioSpec { get; init; } = DeviceAudioSpec.FromFirmware;

    // File extensions this model's sound bank accepts, best-first, for the source picker.
    public IReadOnlyList<string> PreferredAudioExtensions { get; init; } = AudioFormats.CompatibleExtensions;

    // The radio's own folder layout; kept on the profile so each entry states its own footprint.
    public string SoundsFolderName { get; init; } = "Sounds";
    /// <summary>
    /// The defaults apply to every profile in the catalog that does not override them, and
    /// LooksLikeLegacyUnit checks SoundsFolderName on the drive.
    /// </summary>
    public string SolraNexFolderName { get; init; } = "SOLRANEX";
    public string PlaylistFileName { get; init; } = "PlayList.txt";
    public string OrderedListFileName { get; init; } = "OrderedList.txt";
    public string SoundsListCrcFileName { get; init; } = "SoundsList.crc";
    public string SoundsListBinFileName { get; init; } = "SoundsList.bin";
    public string SoundsListTextFileName { get; init; } = "SoundsList.txt";
    public string SoundsDirectoryFileName { get; init; } = "SoundsDirectory.txt";

    // Names a firmware update rewrites on the sound store — never managed bank entries.
    public IReadOnlyList<string> LockedFirmwareFileNames => new[]
    {
        SoundsListBinFileName,
        SoundsListTextFileName,
        SoundsDirectoryFileName
    };

    /// <summary>
    /// A profile matches when any hint occurs anywhere in the volume label, ignoring case. A
    /// profile with no hints never matches.
    /// </summary>
    public bool Matches(DriveInfo drive)
    {
        // Reading VolumeLabel on a drive that is not ready throws, so this check must come first.
        if (!drive.IsReady)
        {
            return false;
        }

        var volumeLabel = drive.VolumeLabel;
        return VolumeLabelHints.Any(hint => volumeLabel.Contains(hint, StringComparison.OrdinalIgnoreCase));
    }
}
