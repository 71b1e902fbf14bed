using System;
using System.IO;
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Logs what a file operation actually did, as opposed to what we asked it to do.
/// </summary>
public static class OperationVerifyLog {
    /// <summary>
    /// When the log exceeds 2 MiB it becomes operation-verify.log.old, replacing any older one, and
    /// a fresh file with a header starts.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
    private const string Header = "Time\tOperation\tResult\tDetails";

    private static readonly object Sync = new();
    private static readonly string LogPath = Path.Combine(AppDataPaths.GetAppDataDirectory(), "operation-verify.log");

    public static string FilePath => LogPath;

    /// <summary>
    /// Records the result of one operation. Pass what you expected and what was done
    /// in <paramref name="details"/>. A failure is always noted in the error log; every
    /// result is written to operation-verify.log when extended logging is on.
    /// </summary>
    public static void Record(string operation, bool ok, string details) {
        if (!ok) {
            // Failures reach the error log even when extended logging is off.
            ErrorLog.Write($"Operation check failed: {operation}" + (ExtendedLogging.Enabled ? " (see operation-verify.log)" : ""));
        }
        if (!ExtendedLogging.Enabled) {
            return;
        }
        // Line breaks in details become spaces so each record stays one tab-separated line.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{operation}\t{(ok ? "OK" : "PROBLEM")}\t{details.Replace('\r', ' ').Replace('\n', ' ')}";
        // The lock serialises writers within this process; FileShare.ReadWrite lets the log stay
        // open elsewhere while writing.
        lock (Sync) {
            for (var attempt = 0; attempt < 3; attempt++) {
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    var info = new FileInfo(FilePath);
                    if (info.Exists && info.Length > MaxBytes) {
                        File.Move(FilePath, FilePath + ".old", overwrite: true);
                        info = new FileInfo(FilePath);
                    }
                    var prefix = info.Exists ? "" : Header + Environment.NewLine;
                    using var stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    using var writer = new StreamWriter(stream);
                    writer.Write(prefix + line + Environment.NewLine);
                    return;
                } catch (IOException) when (attempt < 2) {
                    Thread.Sleep(100);
                } catch (Exception ex) {
                    ErrorLog.Write($"Operation verify (writing log), line: {line}", ex);
                    return;
                }
            }
        }
    }
}
