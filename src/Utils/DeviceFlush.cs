using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace SelsaRa.App.Utils;

/// <summary>
/// Writes and flushes files so their contents are committed through to the device instead of
/// being left in the operating system's cache.
/// </summary>
public static class DeviceFlush
{
    /// <summary>
    /// Same as File.WriteAllText, but the file is flushed through to the device before returning,
    /// instead of just being left in the PC's cache.
    /// </summary>
    public static void WriteAllText(string path, string contents, Encoding? encoding = null)
    {
        // FileMode.Create truncates an existing file, so a shorter write leaves no stale tail from
        // the old contents.
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // leaveOpen keeps the stream alive after the writer is disposed, so the disk flush
            // below still has a stream to act on. The default encoding is UTF-8 without a
            // byte-order mark.
            using (var writer = new StreamWriter(stream, encoding ?? new UTF8Encoding(false), 4096, leaveOpen: true))
            {
                writer.Write(contents);
            }

            // The writer's dispose only empties into the OS cache; flushToDisk pushes it through
            // to the device.
            stream.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// Async version of <see cref="WriteAllText"/> for raw bytes.
    /// </summary>
    public static async Task WriteAllBytesAsync(string path, byte[] bytes)
    {
        await using var stream = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
            BufferSize = 4096,
            Options = FileOptions.Asynchronous,
        });
        await stream.WriteAsync(bytes);
        // FlushAsync drains the stream's own buffer first; the synchronous disk flush then commits
        // the OS cache.
        await stream.FlushAsync();
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Flushes a single existing file through to the device.
    /// </summary>
    public static void File(string path)
    {
        try
        {
            // Opens with write access because a disk flush needs a writable handle; ReadWrite
            // sharing lets it open while others hold the file.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            stream.Flush(flushToDisk: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Failures are logged and swallowed, so callers never see an exception from this
            // method.
            ErrorLog.Write("Flush to device", e);
        }
    }

    /// <summary>
    /// Renames a file on the device and flushes it there.
    /// </summary>
    public static void MoveAndFlush(string oldPath, string newPath)
    {
        System.IO.File.Move(oldPath, newPath);
        File(newPath);
    }
}
