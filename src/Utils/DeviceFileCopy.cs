using System;
using System.IO;
using System.Security.Cryptography;

namespace SelsaRa.App.Utils;

/// <summary>
/// Copies one file off the device to another location, hashing it while it is copied.
/// </summary>
public static class DeviceFileCopy
{
    /// <summary>
    /// Size of the copy buffer.
    /// </summary>
    private const int BufferSize = 81920;

    /// <summary>
    /// Copies <paramref name="sourceFullPath"/> to <paramref name="destinationFullPath"/>, reporting progress as a
    /// 0..1 fraction after each buffer, and records the result in the copy verification log.
    /// </summary>
    /// <remarks>
    /// Every byte is hashed with SHA-256 as it is written, so the checksum covers exactly the bytes handed to the
    /// destination and can be compared with the destination as it reads back afterwards.
    /// </remarks>
    public static void CopyFileWithProgress(
        string sourceFullPath,
        string destinationFullPath,
        IProgress<double> progress)
    {
        byte[] buffer = new byte[BufferSize];
        long totalWritten = 0;

        // Progress is measured against the source's size as read before the copy; if it cannot be read, no
        // progress is reported.
        long sourceLength;
        // Only an IOException falls back to 0. Other exceptions from reading the size propagate
        // before anything is opened.
        try
        {
            sourceLength = new FileInfo(sourceFullPath).Length;
        }
        catch (IOException)
        {
            sourceLength = 0;
        }

        string copied;
        bool outputOpened = false;

        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            using var input = new FileStream(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length);
            using var output = new FileStream(
                destinationFullPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                buffer.Length);
            outputOpened = true;

            int chunk;
            while ((chunk = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, chunk);
                sha.AppendData(buffer, 0, chunk);
                totalWritten += chunk;

                // A zero-length or unreadable size skips progress, which also avoids dividing by
                // zero.
                if (sourceLength > 0)
                {
                    // The fraction can pass 1 if the source grows while it is being copied.
                    progress.Report(totalWritten / (double)sourceLength);
                }
            }

            // Forcing the data to disk before the read-back means the hash check compares against
            // what was actually written.
            output.Flush(flushToDisk: true);

            copied = Convert.ToHexString(sha.GetHashAndReset());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The partial output is deleted rather than left looking like a finished copy.
            ErrorLog.Write("Device copy", ex);
            try
            {
                if (outputOpened) DeviceDelete.File(destinationFullPath);
            }
            catch (Exception deleteEx)
            {
                ErrorLog.Write("Device copy cleanup", deleteEx);
            }

            // The original exception is rethrown. The copy is not recorded in the verify log.
            throw;
        }

        // Outside the try above, so a verification mismatch never deletes the destination.
        CopyVerifyLog.Record(sourceFullPath, destinationFullPath, copied);
    }
}
