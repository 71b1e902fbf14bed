/*
 * Loaded library entries paired with an optional source description and error message.
 */
namespace SelsaRa.App.Models;

public sealed record SoundLibraryLoadResult(
    IReadOnlyList<SoundLibraryEntry> Entries,
    string? SourceDescription,
    string? ErrorMessage);
