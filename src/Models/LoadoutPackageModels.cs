namespace SelsaRa.App.Models;

/// <summary>
/// Serializable description of a saved quick-switchable sound loadout.
/// </summary>
public sealed class LoadoutManifest
{
    /// <summary>Manifest file name.</summary>
    public const string FileName = "loadout.json";

    /// <summary>
    /// Name and Model default to empty rather than null, so a manifest missing these JSON
    /// properties still deserializes to non-null strings.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Note alone stays nullable; LoadoutInfo takes a non-null Note, so a missing note must be
    /// replaced when building it.
    /// </summary>
    public string? Note { get; set; }
    public DateTime Created { get; set; }
    public string Model { get; set; } = string.Empty;
    public int SoundFileCount { get; set; }
    public int CategoryCount { get; set; }
    public int SolraNexFileCount { get; set; }
    public bool HasPlaylist { get; set; }
    public long SizeBytes { get; set; }

    public bool IsAutoSaved { get; set; }
}

/// <summary>
/// Metadata about an installed loadout.
/// </summary>
public sealed record LoadoutInfo(
    string FolderPath,
    string Name,
    string Note,
    DateTime Created,
    string Model,
    int SoundFileCount,
    int CategoryCount,
    int SolraNexFileCount,
    bool HasPlaylist,
    long SizeBytes,
    bool IsAutoSaved,
    bool HasManifest);

/// <summary>
/// Lightweight metadata for a selected but not-yet-installed loadout archive.
/// </summary>
public sealed record LoadoutArchiveInspection(
    bool IsValid,
    string Error,
    string Name,
    string? Note,
    string Model,
    int SoundFileCount,
    int CategoryCount,
    int SolraNexFileCount,
    bool HasPlaylist,
    long SizeBytes)
{
    /// <summary>
    /// Failed inspections carry only the error; every text field is empty, Note is null, and counts
    /// and size are zero, so callers must check IsValid before reading them.
    /// </summary>
    public static LoadoutArchiveInspection Invalid(string error) =>
        new(false, error, string.Empty, null, string.Empty, 0, 0, 0, false, 0);
}

/// <summary>
/// Result of a loadout operation.
/// </summary>
public sealed record LoadoutOperationResult(
    bool Succeeded,
    bool WasCancelled,
    string Error,
    string Name);
