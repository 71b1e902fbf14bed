namespace SelsaRa.App.Utils;

/// <summary>
/// What a legacy import will write: the parent category, its folders and sounds, and what was left out.
/// </summary>
public sealed class LegacyImportPlan
{
    /// <summary>The category on the card the import goes under.</summary>
    public string ParentName { get; init; } = string.Empty;

    public IReadOnlyList<PlannedLegacyFolder> Folders { get; init; } = [];

    public int TotalSounds { get; init; }

    /// <summary>Whether the unit's categories file gave the sounds named categories.</summary>
    public bool HasCategories { get; init; }

    /// <summary>Numbers in the categories file with no sound on the unit.</summary>
    public int MissingReferences { get; init; }

    /// <summary>Whether the categories file's numbers don't line up with the sounds' numbers.</summary>
    public bool NumberingMismatch { get; init; }

    /// <summary>Sounds without the three-digit number, left out.</summary>
    public int SkippedUnnumbered { get; init; }

    /// <summary>Files of a kind the new unit can't use, left out.</summary>
    public int SkippedUnsupported { get; init; }
}
