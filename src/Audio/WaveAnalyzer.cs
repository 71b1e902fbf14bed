/*
 * Reads RIFF/WAVE headers to classify sound files, and converts two-channel 32-bit files to mono.
 * The classification methods read at most the first 4096 bytes and undo the file's byte encoding
 * first: a nibble swap for .xfp, or a decoder chosen by extension in IsStereo. They then walk the
 * chunk list in the byte-array TryReadFormat until a data chunk. DownmixWideStereo does its own
 * chunk walk over the whole file as a stream. It writes a 44-byte header followed by averaged
 * samples, and keeps the source's nibble encoding on output.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using SelsaRa.App.Models;

namespace SelsaRa.App.Audio;

internal static class WaveAnalyzer
{
    /// <summary>
    /// Holds the four fmt fields used here; the parsers store an extensible tag's subformat in Tag
    /// when the fmt chunk is long enough to hold it.
    /// </summary>
    private readonly record struct Format(ushort Tag, ushort Channels, uint Rate, ushort Bits)
    {
        /// <summary>
        /// True only for exactly two channels of 32 bits with tag 1 (integer PCM) or 3 (IEEE
        /// float); an extensible file whose subformat couldn't be read keeps tag 65534 and fails
        /// this test.
        /// </summary>
        public bool IsWideStereo => Bits == 32 && Channels == 2 && Tag is 1 or 3;
    }

    /// <summary>
    /// WAVE_FORMAT_EXTENSIBLE; its real format tag sits 24 bytes into the fmt body, so the body
    /// must supply at least 26 bytes to resolve it.
    /// </summary>
    private const ushort ExtensibleFormatTag = 65534;

    /// <summary>
    /// Size of the header DownmixWideStereo writes: the 12-byte RIFF descriptor, a 16-byte fmt body
    /// with its 8-byte chunk header, and the 8-byte data chunk header.
    /// </summary>
    private const int HeaderSize = 44;

    /// <summary>
    /// Frames converted per pass; with WideFrameSize this gives a 512 KiB input buffer and a 256
    /// KiB output buffer.
    /// </summary>
    private const int ChunkFrames = 65536;

    /// <summary>
    /// One stereo frame of two 32-bit samples; a mono output frame is half of this, 4 bytes.
    /// </summary>
    private const int WideFrameSize = 8;

    /// <summary>
    /// Returns false for any extension other than .wav or .xfp, and when no usable fmt chunk is
    /// found in the first 4096 bytes.
    /// </summary>
    public static bool IsWideStereo(string path)
    {
        return TryReadFormat(path, out Format format) && format.IsWideStereo;
    }

    /// <summary>
    /// Flags files with two or more channels whose bit depth reaches the spec's minimum and whose
    /// rate is above its stereo maximum. Wide stereo is excluded: with a 24-bit minimum and a 48000
    /// Hz maximum, a 24-bit stereo file at 96000 Hz gives true, but a 32-bit PCM stereo file at
    /// 96000 Hz gives false.
    /// </summary>
    public static bool ExceedsStereoRateLimit(string path, DeviceAudioSpec spec)
    {
        return TryReadFormat(path, out Format format) && !format.IsWideStereo && format.Channels >= 2 && format.Bits >= spec.StereoRateLimitMinBits && format.Rate > spec.MaxStereoSampleRate;
    }

    public static bool IsStereo(string path)
    {
        // The decoder is chosen by extension and applied to every header byte before parsing; an
        // extension with no decoder counts as not stereo, and the file is never opened.
        Func<byte, byte> decode = SoundByteDecoder.ForExtension(Path.GetExtension(path));
        if (decode == null)
        {
            return false;
        }

        byte[] header = new byte[4096];
        using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.SequentialScan))
        {
            // ReadAtLeast keeps reading until 4096 bytes or end of file, and the array is trimmed
            // to what arrived so the parser never treats zero padding as chunk data.
            Array.Resize(ref header, fileStream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false));
        }

        for (int i = 0; i < header.Length; i++)
        {
            header[i] = decode(header[i]);
        }

        // Any channel count of two or more counts here, whatever the bit depth or format tag.
        return TryReadFormat(header, out Format format) && format.Channels >= 2;
    }

    /// <summary>
    /// Only .wav and .xfp files are opened; the extension test ignores case, so .WAV and .Xfp also
    /// qualify.
    /// </summary>
    private static bool TryReadFormat(string path, out Format format)
    {
        format = default;
        string extension = Path.GetExtension(path);
        bool isXfp = extension.Equals(".xfp", StringComparison.OrdinalIgnoreCase);
        return (isXfp || extension.Equals(".wav", StringComparison.OrdinalIgnoreCase)) && TryReadFormat(ReadHeader(path, isXfp), out format);
    }

    private static byte[] ReadHeader(string path, bool isXfp)
    {
        byte[] header = new byte[4096];
        int read;
        using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.SequentialScan))
        {
            // A single Read call fills at most 4096 bytes, and the array is then cut to the count
            // it returned.
            read = fileStream.Read(header, 0, header.Length);
        }

        Array.Resize(ref header, read);
        if (isXfp)
        {
            // The parser reads the array SwappedCopy returns, so the swap has to happen before
            // TryReadFormat sees the bytes.
            header = XfpNibbleSwap.SwappedCopy(header);
        }

        return header;
    }

    /// <summary>
    /// Writes a mono copy of a wide stereo file to targetPath and returns the number of frames
    /// written. It returns 0 without creating the target when the source isn't RIFF/WAVE, isn't
    /// wide stereo, has a zero rate or has no data. Example: an 800-byte data chunk gives 100
    /// frames and a 400-byte output data chunk.
    /// </summary>
    public static long DownmixWideStereo(string sourcePath, string targetPath)
    {
        bool isXfp = Path.GetExtension(sourcePath).Equals(".xfp", StringComparison.OrdinalIgnoreCase);
        using FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);

        // 40 bytes holds both the 12-byte RIFF descriptor and the longest fmt body read, which
        // reaches the extensible subformat tag at offset 24.
        byte[] buffer = new byte[40];
        if (Read(buffer, 12) < 12 || Encoding.ASCII.GetString(buffer, 0, 4) != "RIFF" || Encoding.ASCII.GetString(buffer, 8, 4) != "WAVE")
        {
            return 0L;
        }

        ushort formatTag = 0;
        ushort channels = 0;
        ushort bits = 0;
        uint rate = 0u;
        long dataLength = -1L;
        long position = 12L;
        // Each pass seeks to the next chunk header, so unknown chunks and fmt bodies longer than
        // 40 bytes are skipped by position rather than read.
        while (position + 8L <= source.Length)
        {
            source.Position = position;
            if (Read(buffer, 8) < 8)
            {
                break;
            }

            string chunkId = Encoding.ASCII.GetString(buffer, 0, 4);
            uint chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(4));
            if (chunkId == "fmt " && chunkSize >= 16u)
            {
                // Reads at most 40 bytes of the fmt body; the base fields need 16 and the
                // subformat tag needs 26.
                int read = Read(buffer, (int)Math.Min(chunkSize, 40u));
                if (read < 16)
                {
                    break;
                }

                formatTag = BinaryPrimitives.ReadUInt16LittleEndian(buffer);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(2));
                rate = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(14));
                if (formatTag == ExtensibleFormatTag && read >= 26)
                {
                    formatTag = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(24));
                }
            }
            else if (chunkId == "data")
            {
                // A data size larger than the file is clamped to the bytes after the chunk header,
                // so a truncated file still converts its complete frames.
                dataLength = Math.Min((long)chunkSize, source.Length - (position + 8L));
                break;
            }

            // RIFF chunks are padded to even length, so a 5-byte chunk moves the position on by 8
            // + 5 + 1 = 14.
            position += 8L + chunkSize + (chunkSize & 1u);
        }

        // Integer division drops a trailing partial frame, and a missing data chunk (-1) gives 0
        // frames.
        long frames = dataLength / WideFrameSize;
        if (!new Format(formatTag, channels, rate, bits).IsWideStereo || rate == 0u || frames <= 0L)
        {
            return 0L;
        }

        // Output takes 4 bytes per frame, half the input; checked turns a size beyond int range
        // into an OverflowException before the target is created.
        int dataBytes = checked((int)(frames * 4L));
        byte[] header = new byte[HeaderSize];
        "RIFF"u8.CopyTo(header);
        // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus the data.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 36 + dataBytes);
        "WAVEfmt "u8.CopyTo(header.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), 16);
        // The resolved tag is written, so an extensible source becomes a plain 16-byte fmt with
        // tag 1 or 3; the next fields give one channel, byte rate rate * 4, block align 4 and 32
        // bits.
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(20), (short)formatTag);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24), (int)rate);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), checked((int)rate * 4));
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(32), 4);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(34), 32);
        "data"u8.CopyTo(header.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(40), dataBytes);

        using FileStream target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
        // For XFP, Write swaps nibbles in the buffer itself, so header and output are changed by
        // writing; output is fully refilled for each chunk before its next write.
        Write(header, HeaderSize);
        byte[] input = new byte[ChunkFrames * WideFrameSize];
        byte[] output = new byte[ChunkFrames * 4];
        long remaining = frames;
        while (remaining > 0L)
        {
            int count = (int)Math.Min(remaining, ChunkFrames);
            // Reading continues where the chunk walk left the stream, just after the data chunk
            // header.
            if (Read(input, count * WideFrameSize) < count * WideFrameSize)
            {
                throw new EndOfStreamException("The sound ended earlier than expected.");
            }

            for (int i = 0; i < count; i++)
            {
                Span<byte> frame = input.AsSpan(i * WideFrameSize);
                Span<byte> sample = output.AsSpan(i * 4);
                // formatTag is already known to be 1 or 3 here, so anything that isn't float is
                // 32-bit integer PCM.
                if (formatTag == 3)
                {
                    double left = BinaryPrimitives.ReadSingleLittleEndian(frame);
                    // Float samples are averaged in double, and a NaN or infinite result is
                    // written as silence.
                    double mixed = (left + BinaryPrimitives.ReadSingleLittleEndian(frame.Slice(4))) / 2d;
                    BinaryPrimitives.WriteSingleLittleEndian(sample, double.IsFinite(mixed) ? (float)mixed : 0f);
                }
                else
                {
                    long left = BinaryPrimitives.ReadInt32LittleEndian(frame);
                    // The sum is taken in long so two full-scale samples can't overflow; division
                    // truncates toward zero, so 3 + 4 gives 3 and -3 + -4 gives -3.
                    long mixed = left + BinaryPrimitives.ReadInt32LittleEndian(frame.Slice(4));
                    BinaryPrimitives.WriteInt32LittleEndian(sample, (int)(mixed / 2L));
                }
            }

            Write(output, count * 4);
            remaining -= count;
        }

        target.Flush();
        return frames;

        // Reads up to count bytes into the start of destination and undoes the XFP nibble swap on
        // the bytes that arrived; a short return means end of file.
        int Read(byte[] destination, int count)
        {
            int read = source.ReadAtLeast(destination.AsSpan(0, count), count, throwOnEndOfStream: false);
            if (isXfp)
            {
                SwapNibbles(destination.AsSpan(0, read));
            }

            return read;
        }

        // Nibble-swaps XFP data in the caller's buffer before writing, so the target keeps the
        // source's encoding.
        void Write(byte[] data, int count)
        {
            if (isXfp)
            {
                SwapNibbles(data.AsSpan(0, count));
            }

            target.Write(data, 0, count);
        }
    }

    /// <summary>
    /// Exchanges the high and low four bits of each byte, so 0x12 becomes 0x21; applying it twice
    /// restores the data.
    /// </summary>
    private static void SwapNibbles(Span<byte> data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = (byte)(data[i] << 4 | data[i] >> 4);
        }
    }

    /// <summary>
    /// Walks only the chunks inside the buffered header. A data chunk met before any usable fmt
    /// chunk fails. If the buffer ends before a data chunk, an fmt chunk already parsed is still
    /// accepted.
    /// </summary>
    private static bool TryReadFormat(byte[] header, out Format format)
    {
        format = default;
        if (header.Length < 12 || Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || Encoding.ASCII.GetString(header, 8, 4) != "WAVE")
        {
            return false;
        }

        ushort formatTag = 0;
        ushort channels = 0;
        ushort bits = 0;
        uint rate = 0u;
        bool hasFormat = false;
        long position = 12L;
        while (position + 8L <= header.Length)
        {
            string chunkId = Encoding.ASCII.GetString(header, (int)position, 4);
            uint chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan((int)position + 4));
            int body = (int)position + 8;
            // The 16 base bytes of the fmt body must lie inside the buffer; otherwise the chunk is
            // skipped like any other.
            if (chunkId == "fmt " && chunkSize >= 16u && body + 16 <= header.Length)
            {
                formatTag = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(body));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(body + 2));
                rate = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(body + 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(body + 14));
                if (formatTag == ExtensibleFormatTag && chunkSize >= 26u && body + 26 <= header.Length)
                {
                    formatTag = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(body + 24));
                }

                hasFormat = true;
            }
            else if (chunkId == "data")
            {
                // A zero channel count or rate rejects the file even though an fmt chunk was seen.
                if (!hasFormat || channels == 0 || rate == 0u)
                {
                    return false;
                }

                format = new Format(formatTag, channels, rate, bits);
                return true;
            }

            position += 8L + chunkSize + (chunkSize & 1u);
        }

        if (hasFormat && channels != 0 && rate != 0u)
        {
            format = new Format(formatTag, channels, rate, bits);
            return true;
        }

        return false;
    }
}
