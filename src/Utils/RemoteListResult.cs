namespace SelsaRa.App.Utils;

/// <summary>One line of a remote list that is damaged in the backup's copy.</summary>
/// <param name="UnitLine">Which of the unit's entries it is, as a display line.</param>
/// <param name="RemoteLine">What's in its place.</param>
/// <param name="LostId">
/// True when the damaged line no longer ends in its number, so its ID is gone.
/// </param>
public sealed record RemoteListDamage(string UnitLine, string RemoteLine, bool LostId);

/// <summary>
/// One list's backup copy compared against the unit's own copy of it.
/// </summary>
/// <param name="UnitListName">The unit's copy's file name.</param>
/// <param name="UnitLineCount">What the unit's copy of the list has on its non-blank lines.</param>
/// <param name="UnitEntryCount">How many of those parse to an entry.</param>
/// <param name="RemoteLineCount">What the backup's own copy of the list has on its non-blank lines.</param>
/// <param name="RemoteIntactEntryCount">How many of those are intact entries.</param>
/// <param name="RemoteCommaEntryCount">How many of those still hold a comma, as a sound's entry does.</param>
/// <param name="Damaged">Every unit line whose entry is damaged in the backup's copy.</param>
/// <param name="MissingCount">How many of the unit's lines the backup's copy of the list lacks.</param>
/// <param name="ExtraCount">How many lines the backup's copy of the list has that the unit's one doesn't.</param>
/// <param name="LooksOutOfDate">The backup's copy looks like an older list rather than a damaged one.</param>
/// <param name="Truncated">The backup's copy stops short: the unit's last lines are missing from it.</param>
/// <param name="TailMissingCount">How many of the unit's entries the backup's copy is short of at the end.</param>
public sealed record RemoteListResult(
    string UnitListName,
    int UnitLineCount,
    int UnitEntryCount,
    int RemoteLineCount,
    int RemoteIntactEntryCount,
    int RemoteCommaEntryCount,
    IReadOnlyList<RemoteListDamage> Damaged,
    int MissingCount,
    int ExtraCount,
    bool LooksOutOfDate,
    bool Truncated = false,
    int TailMissingCount = 0)
{
    /// <summary>
    /// True when nothing is damaged, missing or extra.
    /// </summary>
    public bool IsClean =>
        Damaged.Count == 0 && MissingCount == 0 && ExtraCount == 0;

    /// <summary>How many of <see cref="Damaged"/>' lines lost their ID outright.</summary>
    public int LostIdCount => Damaged.Count(line => line.LostId);
}
