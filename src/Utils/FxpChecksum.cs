/*
 * Computes two SHA-256 hashes of a sound file through one open stream. First the raw file is read
 * in full with progress reports. Then, if asked, the stream is rewound and the RIFF chunks are
 * walked to hash only the data chunk. In that second pass every byte read is first run through a
 * per-extension decoder, chunk headers included, so the "RIFF", "WAVE" and "data" checks are made
 * on decoded bytes.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SelsaRa.App.Utils;

/// <summary>
/// Checksums that identify a sound file: SHA-256 of the whole file, and SHA-256 of its audio data alone.
/// </summary>
public static class FxpChecksum
{
    /// <summary>
    /// The whole file's SHA-256 (upper-case hex) and, when asked for, the SHA-256 of the decoded data chunk of a
    /// .wav or .xfp file (null for other files or when there is no data chunk). Progress reports the fraction read.
    /// </summary>
    public static (string Hash, string? AudioHash) ComputeBoth(string path, bool computeAudioHash, CancellationToken cancellationToken, Action<double> progress)
    {
        byte[] buffer = new byte[81920];
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, FileOptions.SequentialScan);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long length = file.Length, done = 0;
        int read;
        while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            sha.AppendData(buffer, 0, read);
            done += read;
            // An empty file reports no progress, which avoids dividing by zero.
            if (length > 0)
            {
                progress(done / (double)length);
            }
        }

        string hash = Convert.ToHexString(sha.GetHashAndReset());
        // The audio pass runs after the whole-file hash and moves the same stream back to the
        // start.
        return (hash, computeAudioHash ? AudioHash(file, Path.GetExtension(path), cancellationToken) : null);
    }

    private static string? AudioHash(FileStream file, string extension, CancellationToken cancellationToken)
    {
        // An extension without a decoder gives no audio hash.
        Func<byte, byte>? decode = Audio.SoundByteDecoder.ForExtension(extension);
        if (decode is null)
        {
            return null;
        }

        byte[] header = new byte[12];
        file.Position = 0;
        if (Read(header, 12) < 12 || Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || Encoding.ASCII.GetString(header, 8, 4) != "WAVE")
        {
            return null;
        }

        long position = 12;
        // Each chunk header is 8 bytes: a four-letter id, then a little-endian size.
        while (position + 8 <= file.Length)
        {
            file.Position = position;
            if (Read(header, 8) < 8)
            {
                return null;
            }

            uint size = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
            if (Encoding.ASCII.GetString(header, 0, 4) == "data")
            {
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[81920];
                // The count is capped at the bytes left in the file, so a truncated data chunk is
                // hashed up to the end of the file.
                long remaining = Math.Min(size, file.Length - position - 8);
                while (remaining > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int read = Read(buffer, (int)Math.Min(buffer.Length, remaining));
                    if (read == 0)
                    {
                        break;
                    }

                    sha.AppendData(buffer, 0, read);
                    remaining -= read;
                }

                return Convert.ToHexString(sha.GetHashAndReset());
            }

            // Chunks are padded to an even length: a chunk of size 5 at position 12 is followed by
            // one at 12 + 8 + 5 + 1 = 26.
            position += 8L + size + (size & 1u);
        }

        // A file with no data chunk has no audio hash.
        return null;

        int Read(byte[] destination, int count)
        {
            // At the end of the file this returns fewer bytes instead of throwing, and each byte
            // it reads is decoded in place.
            int read = file.ReadAtLeast(destination.AsSpan(0, count), count, throwOnEndOfStream: false);
            for (int i = 0; i < read; i++)
            {
                destination[i] = decode(destination[i]);
            }

            return read;
        }
    }
}
