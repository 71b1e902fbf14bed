namespace SelsaRa.App.Models;

/// <summary>
/// Done report from a restore: how many files were written and which ones
/// couldn't be. Returned (not thrown) because a partially restored device
/// is still a useful state — the failures are individually named so the
/// user can retry just those.
/// </summary>
public sealed record RestoreResult(
    int FilesRestored,
    IReadOnlyList<string> Failures,
    bool WasInterrupted = false);
