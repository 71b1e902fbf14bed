namespace SelsaRa.App.Models;

/// <summary>
/// An older mass-storage unit: the volume label that identifies it, the folders it keeps
/// its sounds in, and the rule its category files follow.
/// </summary>
/// <param name="Label">Volume label token matched (case-insensitive).</param>
/// <param name="NumbersByListPosition">
/// True for units whose sounds are addressed by their position in the sound list.
/// </param>
public sealed record LegacyUnitProfile(
    string Label,
    string DisplayName,
    IReadOnlyList<string> StorageFolders,
    LegacyCategoriesRule Categories,
    bool NumbersByListPosition = false
);

/// <summary>
/// Static fields initialise in textual order. FoldersBareRoot, FoldersSoundsOnly and
/// FoldersRootAndSounds must stay above All, or New would receive null arrays while building it.
/// </summary>
public static class LegacyUnitCatalog
{
    // Bare "" = one flat storage root, no subfolders; {"", "Sounds"} = sibling folders
    // scanned independently.
    private static LegacyUnitProfile New(string label, string displayName, LegacyCategoriesRule categories, bool numbersByListPosition = false, string[]? folders = null)
        => new(label, displayName, folders ?? FoldersBareRoot, categories, numbersByListPosition);

    /// <summary>
    /// A single empty entry means the storage root itself, not "no folders".
    /// </summary>
    private static readonly string[] FoldersBareRoot = [""];

    /// <summary>
    /// Matches a connected drive's volume label to a known unit: split on whitespace,
    /// take the first token, match against <see cref="LegacyUnitProfile.Label"/>
    /// case-insensitively. A volume label can carry qualifiers after the first whitespace,
    /// so a whole-label exact match wouldn't identify a real connected unit.
    /// </summary>
    public static bool TryMatch(string? volumeLabel, out LegacyUnitProfile profile)
    {
        // Set before any early return so the out parameter is always assigned. On failure it is
        // null and must not be used.
        profile = null!;
        // Passing a null separator splits on any whitespace, and empty entries are dropped. For
        // example, "XWAVE_X2  ABC" gives the token "XWAVE_X2". A null, empty or all-whitespace
        // label gives no token.
        string? token = volumeLabel?.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (token is null)
        {
            return false;
        }
        // Matching is whole-token, not prefix. "X1" does not match "X1A", and "XWAVE_X2" does not
        // match "XWAVE". Labels should stay unique, because only the first equal entry is ever
        // returned.
        var match = All.FirstOrDefault(u => string.Equals(u.Label, token, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            return false;
        }
        profile = match;
        return true;
    }

    /// <summary>
    /// Holds a relative folder name under the drive root.
    /// </summary>
    private static readonly string[] FoldersSoundsOnly = ["Sounds"];
    /// <summary>
    /// The empty entry is the root itself. Both folders are scanned independently, not as one tree.
    /// </summary>
    private static readonly string[] FoldersRootAndSounds = ["", "Sounds"];

    /// <summary>
    /// Several labels share a display name, for example the three XWAVE labels and the Spitfire
    /// entries, because each label is a separate way the same unit reports itself.
    /// </summary>
    public static readonly IReadOnlyList<LegacyUnitProfile> All =
    [
        // Single bare-root folder, no subfolders at all.
        New("X24", "X24", LegacyCategoriesRule.PrefixOrExact),
        New("CSC", "CS24C", LegacyCategoriesRule.PrefixOrExact),
        New("KR2", "Krakatoa 2", LegacyCategoriesRule.PrefixOrExact),
        New("XFIRE", "Crossfire", LegacyCategoriesRule.PrefixOrExact),

        // Sounds kept in the `Sounds\` folder (X2S also scans the root), numbered by list position.
        New("XWAVE", "XWAVE", LegacyCategoriesRule.ExactOnly, folders: FoldersSoundsOnly, numbersByListPosition: true),
        New("XWAVE_X2", "XWAVE", LegacyCategoriesRule.ExactOnly, folders: FoldersSoundsOnly, numbersByListPosition: true),
        New("XWAVE_X2S", "XWAVE", LegacyCategoriesRule.ExactOnly, folders: FoldersSoundsOnly, numbersByListPosition: true),
        New("X2S", "X2S", LegacyCategoriesRule.ExactOnly, folders: FoldersRootAndSounds, numbersByListPosition: true),
        New("SHK", "Shockwave", LegacyCategoriesRule.ExactOnly, folders: FoldersSoundsOnly, numbersByListPosition: true),
        New("SHKWV1", "Shockwave", LegacyCategoriesRule.ExactOnly, folders: FoldersSoundsOnly, numbersByListPosition: true),
        New("PB3", "Prairie Blaster 3", LegacyCategoriesRule.ExactOnly, folders: FoldersSoundsOnly, numbersByListPosition: true),
        New("SC6", "Super Snow Crow Pro", LegacyCategoriesRule.ExactOnly, folders: FoldersSoundsOnly, numbersByListPosition: true),
        New("FUSION", "Fusion", LegacyCategoriesRule.ExactOnly, folders: FoldersSoundsOnly, numbersByListPosition: true),
        New("TRK", "Truck Pro", LegacyCategoriesRule.ExactOnly, folders: FoldersSoundsOnly, numbersByListPosition: true),

        // Single bare-root folder, exact category match.
        New("BS1", "Banshee", LegacyCategoriesRule.ExactOnly),
        New("INFERNO", "Inferno", LegacyCategoriesRule.ExactOnly),
        New("IF1", "Inferno", LegacyCategoriesRule.ExactOnly),

        // Single bare-root folder, all-.txt rule.
        New("HAMMERJACK", "Hammer Jack", LegacyCategoriesRule.AnyTxt),
        New("HAMMERJACK2", "HammerJack2", LegacyCategoriesRule.AnyTxt),
        New("X1", "X1", LegacyCategoriesRule.AnyTxt),
        New("XONE", "XONE", LegacyCategoriesRule.AnyTxt),
        New("BUCKPRO", "BuckPro", LegacyCategoriesRule.AnyTxt),
        New("PATRIOT", "Patriot", LegacyCategoriesRule.AnyTxt),
        New("TURKEYPRO", "TurkeyPro", LegacyCategoriesRule.AnyTxt),
        New("MELKPRO", "MooseElkPro", LegacyCategoriesRule.AnyTxt),
        New("SNCM", "Snow Commando", LegacyCategoriesRule.AnyTxt),
        New("SNOWPRO", "Snow Pro", LegacyCategoriesRule.AnyTxt),
        New("HELLCAT", "HellCat", LegacyCategoriesRule.AnyTxt),
        New("PROWLER", "Prowler", LegacyCategoriesRule.AnyTxt),
        New("HELLCATPRO", "HellCat Pro", LegacyCategoriesRule.AnyTxt),
        New("HIJACK", "HiJack", LegacyCategoriesRule.AnyTxt),
        New("FX7", "FX7", LegacyCategoriesRule.AnyTxt),

        // Single bare-root folder, no category files.
        New("XR6", "XR6", LegacyCategoriesRule.None),
        New("FX3", "FX3", LegacyCategoriesRule.None),
        New("NX3", "NX3", LegacyCategoriesRule.None),
        New("NX4", "NX4", LegacyCategoriesRule.None),
        New("FX5", "FX5", LegacyCategoriesRule.None),
        New("SC3", "Snow Crow Pro", LegacyCategoriesRule.None),
        New("SC5", "Snow Crow Pro SC5", LegacyCategoriesRule.None),
        New("SP1", "Spitfire", LegacyCategoriesRule.None),
        New("SPF", "Spitfire", LegacyCategoriesRule.None),
        New("SF1", "Spitfire", LegacyCategoriesRule.None),
        New("X1A", "Scorpion X1A", LegacyCategoriesRule.None),
        New("X1B", "Scorpion X1B", LegacyCategoriesRule.None),
        New("X1C", "Scorpion X1C", LegacyCategoriesRule.None),
        New("WF1", "Wildfire", LegacyCategoriesRule.None),
        New("HF1", "Hellfire", LegacyCategoriesRule.None),
        New("FRS", "Firestorm", LegacyCategoriesRule.None),
        New("GX7", "Fury GX7", LegacyCategoriesRule.None),
        New("SCP", "Snow Crow Pro 2", LegacyCategoriesRule.None),
        New("PB1", "Prairie Blaster 1", LegacyCategoriesRule.None),
        New("PB2", "Prairie Blaster 2", LegacyCategoriesRule.None),
        New("FUR", "Fury 2", LegacyCategoriesRule.None),
        New("CSA", "CS24", LegacyCategoriesRule.None),
        New("CSB", "CS24B", LegacyCategoriesRule.None),
        New("KRA", "Krakatoa 1", LegacyCategoriesRule.None)
    ];
}
