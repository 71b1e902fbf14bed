using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SelsaRa.App.Utils;

/// <summary>
/// Records, for every file the app copies, the SHA-256 computed while copying next to the SHA-256 of the destination
/// as it reads back from the drive right after the copy. The log can later be used to re-check the copied files.
/// </summary>
public static class CopyVerifyLog
{
    #region Variables

    /// <summary>
    /// Once the log passes this size it is renamed to .old before the next append, so it cannot grow without bound.
    /// </summary>
    private const long MaxLogBytes = 2 * 1024 * 1024;

    private const string Header = "Time\tSource\tDestination\tSourceSHA256\tDestinationSHA256\tResult";

    /// <summary>
    /// Serialises appends to both logs.
    /// </summary>
    private static readonly object _locker = new();

    /// <summary>
    /// Fallback log, written only when the main log cannot be written.
    /// </summary>
    public static string PendingFilePath { get; } = Path.Combine(AppDataPaths.GetAppDataDirectory(), "copy-verify-pending.log");

    /// <summary>
    /// The main log.
    /// </summary>
    public static string FilePath { get; } = Path.Combine(AppDataPaths.GetAppDataDirectory(), "copy-verify.log");

    #endregion

    #region Functions

    /// <summary>
    /// Records one file. The SHA-256 of the destination is read back from disk rather than taken from the value the
    /// copy loop computed while it was streaming. A destination that cannot be read back is written as UNREADABLE.
    /// </summary>
    public static void Record(string sourcePath, string destinationPath, string sourceChecksum)
    {
        // Nothing is hashed or written unless extended logging is on, so with it off no copy is
        // checked after writing.
        if (!ExtendedLogging.Enabled)
        {
            return;
        }

        string destinationChecksum;
        try
        {
            // The file is opened again on its own, so the hash comes from what the drive returns,
            // not from the bytes still in memory from the copy.
            using var destination = new FileStream(destinationPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            destinationChecksum = Convert.ToHexString(SHA256.HashData(destination));
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Copy verify (reading destination)", ex);
            destinationChecksum = "UNREADABLE";
        }

        // Case is ignored because a checksum logged in lowercase hex must still equal the
        // uppercase output of Convert.ToHexString. An UNREADABLE destination can never equal a hex
        // checksum, so it always ends up as MISMATCH.
        string result = string.Equals(sourceChecksum, destinationChecksum, StringComparison.OrdinalIgnoreCase)
            ? "MATCH"
            : "MISMATCH";

        if (result == "MISMATCH")
        {
            // Reported to the error log as well; the copied file is left in place.
            ErrorLog.Write("Copy verify: a copied file did not match its source after writing (see copy-verify.log)", null);
        }

        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{sourcePath}\t{destinationPath}\t{sourceChecksum}\t{destinationChecksum}\t{result}";

        lock (_locker)
        {
            // The pending log is tried only when the main log fails. A line lands in at most one
            // file, and re-verification reads both.
            if (!TryAppend(FilePath, line, rotate: true)
                && !TryAppend(PendingFilePath, line, rotate: false))
            {
                // The line is carried in the exception message, so the record is still kept in the
                // error log.
                ErrorLog.Write("Copy verify (both logs unwritable)", new IOException(line));
            }
        }
    }

    /// <summary>
    /// Writes the header to a new file, renames the file to .old once it grows past the limit (when asked to), and
    /// appends one line, retrying up to three times on I/O errors.
    /// </summary>
    private static bool TryAppend(string path, string line, bool rotate)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                var info = new FileInfo(path);
                // Rotation runs before the append, so the main log can pass the limit by one line.
                // The .old file is overwritten, so at most one older generation is kept.
                if (rotate && info.Exists && info.Length > MaxLogBytes)
                {
                    // Only the main log rotates.
                    File.Move(path, path + ".old", overwrite: true);
                    // This is re-read after the move so the header check below sees that the file
                    // is now gone.
                    info = new FileInfo(path);
                }

                // Only a file that did not exist gets the header. Re-verification skips the first
                // line of each log as the header.
                string block = (info.Exists ? "" : Header + Environment.NewLine)
                               + line + Environment.NewLine;

                // FileShare.ReadWrite lets re-verification read the log while it is being appended
                // to.
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var writer = new StreamWriter(stream);
                writer.Write(block);
                return true;
            }
            catch (IOException) when (attempt < 2)
            {
                Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                ErrorLog.Write($"Copy verify (writing {Path.GetFileName(path)})", ex);
                return false;
            }
        }

        // This is reached only if the loop ends without returning, which the handlers above
        // prevent.
        return false;
    }

    #endregion

    #region Re-verification

    /// <summary>
    /// Written when the copied files are re-checked.
    /// </summary>
    public static string ReverifyFilePath { get; } = Path.Combine(AppDataPaths.GetAppDataDirectory(), "copy-reverify.log");

    /// <summary>
    /// Hashes every destination file these logs say was copied and reports which ones still match the recorded
    /// source checksum, which changed or cannot be read, and which are missing.
    /// </summary>
    public static Task<string> ReverifyAsync(IProgress<(int percent, string status)> progress, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // Keyed by destination, so a file logged more than once is checked once, against its latest line.
            var entries = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

            foreach (string logFile in new[] { FilePath, PendingFilePath })
            {
                if (!File.Exists(logFile))
                {
                    continue;
                }

                using var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream);

                // The first line is skipped without being checked, so a log whose header is
                // missing loses its first record here.
                reader.ReadLine(); // header

                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = line.Split('\t');
                    if (fields.Length >= 6)
                    {
                        // A destination can be in both logs, so a line replaces an earlier one for
                        // the same destination only when its time is the same or later.
                        if (!entries.TryGetValue(fields[2], out string[]? known) || string.CompareOrdinal(fields[0], known[0]) >= 0)
                        {
                            entries[fields[2]] = fields;
                        }
                    }
                }
            }

            if (entries.Count == 0)
            {
                return "Nothing to re-verify yet: no copies have been logged.";
            }

            var lines = new List<string> { "Source\tDestination\tSourceSHA256\tNowSHA256\tResult" };

            int matched = 0;
            int changed = 0;
            int missing = 0;
            int done = 0;

            // Files are checked in destination order so the report comes out the same on every
            // run.
            foreach (string[] fields in entries.Values.OrderBy(f => f[2], StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Progress shows the files finished before this one. For example, with 4 entries
                // it reports 0, 25, 50 and 75, never 100.
                progress?.Report((done * 100 / entries.Count, $"Re-checking {done + 1} of {entries.Count}…"));

                string nowChecksum;
                string result;

                try
                {
                    if (!File.Exists(fields[2]))
                    {
                        nowChecksum = "";
                        result = "MISSING";
                        missing++;
                    }
                    else
                    {
                        using var stream = new FileStream(fields[2], FileMode.Open, FileAccess.Read, FileShare.Read);
                        var hash = SHA256.HashData(stream);
                        nowChecksum = Convert.ToHexString(hash);

                        // The file is compared with the source checksum taken at copy time, not
                        // with the read-back value. A copy logged as MISMATCH can therefore show
                        // as CHANGED even if it is untouched.
                        if (string.Equals(nowChecksum, fields[3], StringComparison.OrdinalIgnoreCase))
                        {
                            result = "MATCH";
                            matched++;
                        }
                        else
                        {
                            result = "CHANGED";
                            changed++;
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    ErrorLog.Write("Copy re-verify", ex);
                    nowChecksum = "UNREADABLE";
                    result = "CHANGED";
                    changed++;
                }

                lines.Add($"{fields[1]}\t{fields[2]}\t{fields[3]}\t{nowChecksum}\t{result}");
                done++;
            }

            // The report replaces the previous one on each run.
            File.WriteAllLines(ReverifyFilePath, lines);

            return $"Re-checked {entries.Count} copied files: {matched} match, {changed} changed or unreadable, {missing} missing. "
                   + "(Files you deleted, renamed or replaced since copying show as missing/changed.) Details: copy-reverify.log in the log folder.";
        }, cancellationToken);
    }
    #endregion
}
