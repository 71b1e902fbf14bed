using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SelsaRa.App.Utils;

/// <summary>
/// Reformats a USB card back to fresh FAT32 from inside the program, so nobody has to go find a
/// third-party formatter first.
/// </summary>
/// <remarks>
/// The card is formatted as FAT32 with 32 KB clusters, as a quick format, under the label the caller
/// gives (1 to 11 letters or digits). Only a removable drive is accepted, and never the drive Windows
/// itself runs from. format.com is started through cmd.exe with Windows' permission prompt, its output
/// goes to a temporary file, and the wait gives up after ten minutes.
/// </remarks>
public static class CardFormatter
{
    /// <summary>Windows' error code for a declined permission prompt.</summary>
    private const int ErrorCancelled = 1223;

    private static readonly TimeSpan FormatTimeout = TimeSpan.FromMinutes(10L);

    /// <summary>
    /// Eleven characters is the FAT volume label limit.
    /// </summary>
    private static readonly Regex LabelPattern = new Regex("^[A-Za-z0-9]{1,11}$", RegexOptions.Compiled);

    /// <summary>
    /// Checks that the drive may be formatted and the label is usable. Returns null when everything is
    /// fine, otherwise a message for the user.
    /// </summary>
    public static string? ValidateTarget(string driveRoot, DriveType driveType, string systemRoot, string label)
    {
        // Only a bare letter and colon passes. "E:\" trims to "E:", while UNC or relative roots
        // fail the length or colon test.
        string? root = Path.GetPathRoot(driveRoot)?.TrimEnd('\\', '/');
        if (string.IsNullOrEmpty(root) || root.Length != 2 || !char.IsAsciiLetter(root[0]) || root[1] != ':')
        {
            return "That isn't a drive letter this program can format.";
        }

        // Both sides are trimmed the same way so that "C:\" and "C:" compare equal.
        if (string.Equals(root, systemRoot.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
        {
            return "That is the drive Windows runs from. It won't be formatted.";
        }

        if (driveType != DriveType.Removable)
        {
            return "That drive isn't a removable card, so this program won't format it.";
        }

        if (!LabelPattern.IsMatch(label))
        {
            return "The label must be 1 to 11 letters or digits.";
        }

        return null;
    }

    /// <summary>The cmd.exe arguments that run the format and send its output to <paramref name="outputPath"/>.</summary>
    public static string BuildArguments(char letter, string label, string outputPath)
    {
        // cmd /s strips only the outermost quotes, so the quotes around the output path survive.
        // "echo Y|" answers format's confirmation prompt. For letter 'e' and label CARD this runs
        // "format E: /FS:FAT32 /A:32K /Q /X /V:CARD". The label is pasted in unescaped, which is
        // why LabelPattern allows only letters and digits.
        return $"/s /c \"echo Y| format {char.ToUpperInvariant(letter)}: /FS:FAT32 /A:32K /Q /X /V:{label} > \"{outputPath}\" 2>&1\"";
    }

    /// <summary>Quick-formats the drive as FAT32 under the given label.</summary>
    public static async Task<CardFormatResult> QuickFormatAsync(DriveInfo drive, string label)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new CardFormatResult(false, "Reformatting from this program is only available on Windows for now.");
        }

        string systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        string? problem = ValidateTarget(drive.Name, drive.DriveType, systemRoot, label);
        if (problem != null)
        {
            return new CardFormatResult(false, problem);
        }

        // A fresh GUID keeps two formats from sharing one output file.
        string outputPath = Path.Combine(Path.GetTempPath(), $"beltelix-format-{Guid.NewGuid():N}.txt");
        try
        {
            // Verb "runas" needs UseShellExecute, and that rules out redirecting the process's
            // output, so the output goes through the temp file instead.
            var startInfo = new ProcessStartInfo("cmd.exe", BuildArguments(drive.Name[0], label, outputPath))
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using Process? process = Process.Start(startInfo);
            if (process == null)
            {
                return new CardFormatResult(false, "Windows didn't start the format.");
            }

            // Cancelling only stops the wait. format.com keeps running, which is why the timeout
            // message points the user to Task Manager.
            using var timeout = new CancellationTokenSource(FormatTimeout);
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                ErrorLog.Write("Card format (timed out)", null);
                return new CardFormatResult(false, "The format didn't finish in 10 minutes. Leave the card connected, check Task Manager for a running \"format\" and let it end, then check the card again.");
            }

            string output = await ReadOutputAsync(outputPath).ConfigureAwait(false);
            // cmd /c passes on the exit code of format, not of the redirect.
            if (process.ExitCode == 0)
            {
                return new CardFormatResult(true, "");
            }

            ErrorLog.Write($"Card format (exit code {process.ExitCode}): {Shorten(output)}", null);
            return new CardFormatResult(false, Describe(process.ExitCode, output));
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return new CardFormatResult(false, "The reformat was cancelled because Windows' permission prompt was declined. Nothing was changed.");
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ErrorLog.Write("Card format", ex);
            return new CardFormatResult(false, "The format couldn't be started: " + ex.Message);
        }
        finally
        {
            try
            {
                // A cleanup failure is ignored so it can't replace the format's result.
                File.Delete(outputPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Turns a failed format's exit code and output into a message for the user.</summary>
    public static string Describe(int exitCode, string output)
    {
        // Only these English phrases are recognised. Any other output gets the generic message
        // with the exit code.
        if (output.Contains("too big for FAT32", StringComparison.OrdinalIgnoreCase) || output.Contains("too large for FAT32", StringComparison.OrdinalIgnoreCase))
        {
            return "This version of Windows can't format a card this large as FAT32. Update Windows, or format the card with a third-party tool (FAT32, 32 KB clusters) and then run Check card again.";
        }

        if (output.Contains("in use", StringComparison.OrdinalIgnoreCase) || output.Contains("being used", StringComparison.OrdinalIgnoreCase))
        {
            return "Windows couldn't take the card because something is using it. Close any File Explorer windows or programs showing it and try again.";
        }

        return $"Windows couldn't format the card (code {exitCode}). Your card may be unchanged. Run Check card again to see its state.";
    }

    private static async Task<string> ReadOutputAsync(string path)
    {
        try
        {
            // The file is missing when cmd never got as far as the redirect, and that reads as
            // empty output.
            return File.Exists(path) ? await File.ReadAllTextAsync(path).ConfigureAwait(false) : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    private static string Shorten(string text)
    {
        return text.Length > 400 ? text.Substring(0, 400).Trim() : text.Trim();
    }
}
