/*
 * Appends timestamped lines, each followed where given by the exception's full text, to error.log.
 * A lock serializes writers within the process, and I/O failures are dropped.
 */
using System;
using System.IO;

namespace SelsaRa.App.Utils;

/// <summary>
/// Appends errors to error.log in the app-data folder; past 2 MiB the log becomes error.log.old.
/// Writing never throws.
/// </summary>
public static class ErrorLog
{
    private const long MaxBytes = 2 * 1024 * 1024;

    private static readonly object Sync = new();

    public static string FilePath { get; } = Path.Combine(AppDataPaths.GetAppDataDirectory(), "error.log");

    public static void Write(string message, Exception? exception = null)
    {
        string text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{(exception is null ? "" : Environment.NewLine + exception)}{Environment.NewLine}";
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // The size is checked before appending, so the log can pass 2 MiB by one entry.
                // Moving it overwrites any earlier error.log.old, so two files at most are kept.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxBytes)
                {
                    File.Move(FilePath, FilePath + ".old", overwrite: true);
                }

                File.AppendAllText(FilePath, text);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
