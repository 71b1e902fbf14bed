using System;
using System.Collections.Generic;
using System.IO;

namespace SelsaRa.App.Models;

/// <summary>
/// Outcome of normalizing one WAV for a device upload.
///
/// NotNeeded and Failed carry no path. Converted carries the path of a
/// converted copy inside a private temp folder that the result owns;
/// <see cref="DeleteTemp"/> removes that folder. <see cref="WithOutput"/>
/// hands the folder over to a new result with a different output path.
///
/// Before/After/Reasons/BeforeBytes/AfterBytes/Seconds/Resampled are
/// populated for Converted. Failed carries Before, the reasons that
/// triggered the conversion attempt and the error message.
/// </summary>
public sealed class WavNormalizationResult
{
    /// <summary>
    /// Null once the folder has been deleted or handed on by WithOutput, and for results that never
    /// owned one; DeleteTemp relies on this to stay a no-op.
    /// </summary>
    private string? tempDirectory;

    /// <summary>
    /// Init-only setters are private, so the factories below are the only way to build a result.
    /// </summary>
    public WavNormalizationOutcome Outcome { get; private init; }
    public string? OutputPath { get; private init; }
    public string Before { get; private init; } = string.Empty;
    public string After { get; private init; } = string.Empty;
    public IReadOnlyList<string> Reasons { get; private init; } = Array.Empty<string>();
    public string? ErrorMessage { get; private init; }
    public long BeforeBytes { get; private init; }
    public long AfterBytes { get; private init; }
    public double Seconds { get; private init; }
    public bool Resampled { get; private init; }

    /// <summary>The temp folder holding the converted copy, while this result owns it.</summary>
    public string? TempFolder => tempDirectory;

    /// <summary>The source was already upload-safe; use it as-is.</summary>
    public static WavNormalizationResult NotNeeded { get; } = new()
    {
        Outcome = WavNormalizationOutcome.NotNeeded,
    };

    /// <summary>
    /// Conversion was needed but did not produce a usable copy.
    /// The reasons that triggered the attempt ride along so a skipped upload
    /// can be explained.
    /// </summary>
    public static WavNormalizationResult Failure(
        string before, IReadOnlyList<string> reasons, string error) => new()
        {
            Outcome = WavNormalizationOutcome.Failed,
            Before = before,
            Reasons = reasons,
            ErrorMessage = error,
        };

    /// <summary>
    /// A converted copy written to <paramref name="outputPath"/>, with
    /// <paramref name="tempDirectory"/> as the temp folder this result owns.
    /// </summary>
    public static WavNormalizationResult Converted(
        string outputPath,
        string tempDirectory,
        string before,
        string after,
        IReadOnlyList<string> reasons,
        long beforeBytes,
        long afterBytes,
        double seconds,
        bool resampled) => new()
        {
            Outcome = WavNormalizationOutcome.Converted,
            OutputPath = outputPath,
            tempDirectory = tempDirectory,
            Before = before,
            After = after,
            Reasons = reasons,
            BeforeBytes = beforeBytes,
            AfterBytes = afterBytes,
            Seconds = seconds,
            Resampled = resampled,
        };

    /// <summary>
    /// A new result with its converted copy at <paramref name="outputPath"/>.
    /// The temp folder passes to the new result, so this one no longer
    /// deletes it.
    /// </summary>
    public WavNormalizationResult WithOutput(string outputPath)
    {
        // The null-forgiving operator assumes a Converted result; on NotNeeded or Failed the new
        // result would own no folder and its DeleteTemp would do nothing.
        WavNormalizationResult moved = Converted(
            outputPath, this.tempDirectory!, Before, After, Reasons,
            BeforeBytes, AfterBytes, Seconds, Resampled);
        // Clearing ownership here means only the returned result deletes the folder, so disposing
        // both results cannot remove it twice or delete the copy the new one points to.
        this.tempDirectory = null;
        return moved;
    }

    /// <summary>
    /// Removes the temp folder. Idempotent; swallows IO errors because leaking
    /// a temp dir is better than crashing the caller.
    /// </summary>
    public void DeleteTemp()
    {
        // Makes repeated calls and calls on results without a folder harmless.
        if (this.tempDirectory is null) return;
        try { Directory.Delete(this.tempDirectory, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Cleared even when deletion failed, so a leaked folder is not retried on later calls.
        this.tempDirectory = null;
    }
}
