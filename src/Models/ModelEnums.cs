/*
 * Defines the enumerations shared by the app's models, each member given an explicit integer value
 * that starts at zero.
 */
namespace SelsaRa.App.Models;

public enum AutoSortMode
{
    Species = 0,
    Producer = 1,
}

public enum DeviceModel
{
    X360 = 0,
    X48 = 1,
}

/// <summary>
/// Explicit values fix each member's number, so reordering members leaves the integer behind each
/// name unchanged.
/// </summary>
public enum LegacyCategoriesRule
{
    None = 0,
    ExactOnly = 1,
    PrefixOrExact = 2,
    AnyTxt = 3,
}

public enum NavSection
{
    Library = 0,
    Categories = 1,
    MenuBuilder = 2,
    SolraNexEditor = 3,
    FoxData = 4,
    Backup = 5,
    SoundStore = 6,
    Settings = 7,
}

public enum PlaylistChange
{
    None = 0,
    Added = 1,
    Replaced = 2,
    Removed = 3,
}

public enum RemoteAction
{
    PlaySelect = 0,
    Replay = 1,
    BackMenu = 2,
    ScrollUp = 3,
    ScrollDown = 4,
    VolumeDown = 5,
    VolumeUp = 6,
    FoxFusion = 7,
    Mute = 8,
    Decoy1 = 9,
    Decoy2 = 10,
    Motion = 11,
}

public enum WavNormalizationOutcome
{
    NotNeeded = 0,
    Converted = 1,
    Failed = 2,
}
