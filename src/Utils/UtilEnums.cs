/*
 * Defines enumerations used by utility code, each with explicit values starting at zero.
 */
namespace SelsaRa.App.Utils;

/// <summary>
/// Values rise from Ok to Problem, so comparing the integers ranks severity.
/// </summary>
public enum CardFindingSeverity
{
    Ok = 0,
    Notice = 1,
    Warning = 2,
    Problem = 3,
}

public enum CardPartitionStyle
{
    Mbr = 0,
    Gpt = 1,
    Other = 2,
}

public enum FadeKind
{
    Volume = 0,
    Pitch = 1,
}

public enum FadePlacement
{
    None = 0,
    PlayingAbove = 1,
    PlayBelow = 2,
    CanAddPlay = 3,
    AddedPlay = 4,
    Unavailable = 5,
}

public enum RollTerrain
{
    Open = 0,
    Mixed = 1,
    Woods = 2,
}

/// <summary>
/// NotChecked is zero, so a default-initialized value reads as not checked.
/// </summary>
public enum SoundsListCrcState
{
    NotChecked = 0,
    Matches = 1,
    Differs = 2,
}

/// <summary>
/// NotAvailable is zero, so a default-initialized value reads as not available rather than Clean.
/// </summary>
public enum VolumeDirtyState
{
    NotAvailable = 0,
    Clean = 1,
    Dirty = 2,
    Unknown = 3,
}
