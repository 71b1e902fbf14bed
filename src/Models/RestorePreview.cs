namespace SelsaRa.App.Models;

/// <summary>
/// One-shot result of <see cref="Services.IRestoreService.InspectAsync"/>:
/// just enough info for the Restore confirmation dialog to show the user
/// WHAT is about to be written before they commit. Stored as a record so
/// the dialog's bindings stay flat.
/// </summary>
public sealed record RestorePreview(
    bool IsValidBackup,
    int SoundFileCount,
    int CategoryCount,
    int SolraNexFileCount,
    bool HasPlaylist);
