namespace SelsaRa.App.Utils;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Decides, before any of a legacy unit's sounds are written to the card, whether the import can
/// complete at all. A failure half way through can't be cleaned up, so running out of room or
/// index entries is caught here and reported instead.
/// </summary>
public static class LegacyImportPreflight
{
    /// <summary>How much bigger a converted sound's re-encoded <c>.wav</c> is than the file the
    /// legacy unit holds — about 7×, which is why a near-full legacy unit doesn't fit on a card that
    /// still has half its space free.</summary>
    const double ConvertedSizeFactor = 7;

    /// <summary>Room kept in reserve on top of what the sounds themselves need — 200 MB.</summary>
    const long ReserveBytes = 200L * 1024 * 1024;

    /// <summary>Rough speed of a convert-and-copy, in bytes per second, used only to turn the size of
    /// the write into a time estimate. Deliberately rough: the real pace depends on the card.</summary>
    const double ConvertAndCopyBytesPerSecond = 9d * 1024 * 1024;

    /// <summary>Extra seconds each sound that needs converting adds on top of moving its bytes.</summary>
    const double ExtraSecondsPerConvertedSound = 0.5;

    /// <summary>
    /// Whether the plan fits on the destination, and, when it doesn't, the one specific reason why —
    /// so the importer can refuse up front instead.
    /// </summary>
    /// <param name="alreadyThere">The sounds that already exist on the destination exactly as they
    /// would be written, found by <see cref="LegacyImportPresence.Find"/>; they need no room.</param>
    /// <param name="maxFiles">How many sounds the destination's index can reference.</param>
    public static LegacyPreflightResult Check(
        LegacyImportPlan plan,
        int existingSoundCount,
        int maxFiles,
        long freeBytes,
        string unitLabel,
        string destinationName,
        IReadOnlySet<PlannedLegacySound>? alreadyThere = null)
    {
        // Every sound of every folder in the plan, flattened; the empty check below rests on this
        // count, not on what still needs writing.
        var leaving = plan.Folders.SelectMany(f => f.Sounds).ToList();
        var alreadyInPlace = alreadyThere is null ? 0 : leaving.Count(alreadyThere.Contains);
        // Sounds already on the destination are dropped here, so all room, count and time figures
        // below cover only what still has to be written.
        var toWrite = alreadyThere is null ? leaving : [.. leaving.Where(s => !alreadyThere.Contains(s))];

        var toConvert = toWrite.Count(s => s.NeedsConversion);
        // Converted sounds are sized at seven times their source, others at their source length;
        // for example, 10 MB needing conversion plus 2 MB copied as is gives 72 MB.
        var destBytes = (long)toWrite.Sum(s => s.NeedsConversion ? s.SourceLength * ConvertedSizeFactor : s.SourceLength);
        //A rough figure in whole minutes, never less than one.
        var etaMinutes = (int)Math.Max(1, Math.Ceiling(
            (destBytes / ConvertAndCopyBytesPerSecond + toConvert * ExtraSecondsPerConvertedSound)
            / 60));

        // Checked after the sums so the result still carries the byte figure, which is 0 here
        // because there are no sounds.
        if (leaving.Count == 0)
        {
            return new LegacyPreflightResult(
                $"No sounds that your {destinationName} can use were found on the {unitLabel}, " +
                "so there is nothing to import.",
                destBytes, 0, 0, 0, alreadyInPlace);
        }

        //Every imported sound goes into the same index as the card's own sounds, so a destination
        //whose index would overflow can never be imported into, no matter how much room there is.
        var combined = existingSoundCount + toWrite.Count;
        // Equal to the limit still fits; only going past it is refused.
        if (combined > maxFiles)
        {
            // Already-present sounds are reported as 0 here, unlike the other results.
            return new LegacyPreflightResult(
                $"The {unitLabel} has {toWrite.Count:N0} sounds and your " +
                $"{destinationName} already holds {existingSoundCount:N0}. Together that is more than " +
                $"the {maxFiles:N0} sounds it can hold. Remove some sounds from your {destinationName} " +
                $"first, then plug the {unitLabel} in again.",
                destBytes, toWrite.Count, toConvert, etaMinutes, 0);
        }

        // The 200 MB reserve must stay free after the write, so 72 MB of sounds needs at least 272
        // MB free.
        if (destBytes + ReserveBytes > freeBytes)
        {
            //Written from the user's point of view: what matters is whether the import works, not
            //which byte count was exceeded.
            return new LegacyPreflightResult(
                $"There isn't enough free space on your {destinationName} for the {unitLabel}'s sounds. " +
                $"They need about {ByteSizeFormatter.Format(destBytes)} " +
                $"(converted sounds take more room than they do on the {unitLabel}), " +
                $"and {ByteSizeFormatter.Format(Math.Max(0, freeBytes))} is free. " +
                $"Remove some sounds first, then plug the unit in again.",
                destBytes, toWrite.Count, toConvert, etaMinutes, alreadyInPlace);
        }

        // A null message means the import may go ahead.
        return new LegacyPreflightResult(null, destBytes, toWrite.Count, toConvert, etaMinutes, alreadyInPlace);
    }
}
