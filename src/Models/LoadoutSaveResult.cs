namespace SelsaRa.App.Models;

/// <summary>Outcome of exporting a preset as a pack.</summary>
public record LoadoutSaveResult(
    bool Succeeded,
    bool WasCancelled,
    string FolderPath,
    int FilesSaved,
    long SizeBytes,
    IReadOnlyList<string> Failures);
