namespace SelsaRa.App.Utils;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Deletes the diagnostic logs, which otherwise only ever grow.
/// </summary>
/// <remarks>
/// Cleaning a log means deleting its files, including its <c>.old</c> file, not emptying them. A
/// file held open by a write in progress can't be deleted, so that is reported rather than treated
/// as cleaned — trying again a moment later does it.
/// </remarks>
public static class LogCleaner
{
    /// <summary>
    /// The pending and reverify files are cleaned like any log, and each entry also has its .old
    /// file removed.
    /// </summary>
    static readonly string[] Logs =
    [
        ErrorLog.FilePath,
        SoundCheckLog.FilePath,
        CopyVerifyLog.FilePath,
        CopyVerifyLog.PendingFilePath,
        CopyVerifyLog.ReverifyFilePath,
        OperationVerifyLog.FilePath,
        Path.Combine(AppDataPaths.GetAppDataDirectory(), "perf.log"),
    ];

    public static Result Clear()
    {
        var deleted = 0;
        var locked = new List<string>();

        foreach (var current in Logs)
        {
            // Each file is tried on its own, so one locked file doesn't stop the rest being
            // deleted.
            foreach (var path in new[] { current, current + ".old" })
            {
                try
                {
                    // A missing file isn't counted, so Cleared counts only files that were
                    // actually removed.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        deleted++;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Only the file name is kept, for showing to the user; a file can fail on its
                    // main or its .old path separately.
                    locked.Add(Path.GetFileName(path));
                }
            }
        }

        // Locked may be non-empty even when Cleared is above zero; both are reported together.
        return new Result(deleted, locked);
    }

    /// <param name="Cleared">Files removed. Zero with nothing locked means the logs were already
    /// clean — which is not a failure to report.</param>
    /// <param name="Locked">Files that exist but could not be deleted this time.</param>
    public sealed record Result(int Cleared, IReadOnlyList<string> Locked);
}
