namespace SelsaRa.App.Models;

/// <summary>
/// One entry from the built-in sound library:
/// the file, its two-level category, and an optional human-readable name and producer.
/// DisplayName and Producer both default to "".
/// </summary>
public sealed record SoundLibraryEntry(
    string FileName, string Category, string SubCategory, string DisplayName = "", string Producer = "");
