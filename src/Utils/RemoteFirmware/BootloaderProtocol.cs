/*
 * Builds and parses bootloader messages. Encode puts the command byte before the data, appends a
 * CRC16 of both, escapes control bytes and enforces the report size. TryDecode reverses those
 * steps and checks the CRC. The request helpers only choose a command and payload for Encode.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace SelsaRa.App.Utils.RemoteFirmware;

/// <summary>
/// The framing the device bootloader uses over HID reports.
///
/// A message is SOH, escaped payload, CRC16 and EOT, so a receiver that
/// starts listening mid-stream can resynchronise on the next SOH.
/// Payload bytes equal to SOH, EOT or DLE are escaped with DLE.
/// </summary>
public static class BootloaderProtocol
{
    public const byte Soh = 0x01;

    public const byte Eot = 0x04;

    /// <summary>
    /// A literal DLE in the payload is itself escaped, so it travels as DLE DLE.
    /// </summary>
    public const byte Dle = 0x10;

    /// <summary>
    /// Upper bound on an encoded message including SOH and EOT; Encode throws rather than split a
    /// message across reports.
    /// </summary>
    public const int ReportSize = 64;

    /// <summary>
    /// Lookup table for Crc16, indexed by the four bits leaving the top of the 16-bit register
    /// combined with the next input nibble.
    /// </summary>
    private static readonly ushort[] NibbleTable = new ushort[16]
    {
        0,
        4129,
        8258,
        12387,
        16516,
        20645,
        24774,
        28903,
        33032,
        37161,
        41290,
        45419,
        49548,
        53677,
        57806,
        61935
    };

    /// <summary>
    /// Processes each byte as two nibbles, high first, from a start value of 0, so an empty span
    /// gives 0. The register is a uint and grows above 16 bits, but each index takes only bits 12
    /// to 15, so those upper bits never feed back and the low 16 bits are the result.
    /// </summary>
    public static ushort Crc16(ReadOnlySpan<byte> data)
    {
        uint crc = 0u;
        foreach (byte b in data)
        {
            uint index = (crc >> 12) ^ ((uint)b >> 4);
            crc = NibbleTable[index & 0xF] ^ (crc << 4);
            index = (crc >> 12) ^ b;
            crc = NibbleTable[index & 0xF] ^ (crc << 4);
        }

        return (ushort)(crc & 0xFFFFu);
    }

    public static byte[] Encode(BootloaderCommand command, ReadOnlySpan<byte> data)
    {
        // command byte + data + CRC (low byte first)
        byte[] frame = new byte[data.Length + 3];
        frame[0] = (byte)command;
        data.CopyTo(frame.AsSpan(1));
        // The CRC covers the command byte and data, not the two CRC slots.
        ushort crc = Crc16(frame.AsSpan(0, frame.Length - 2));
        frame[frame.Length - 2] = (byte)(crc & 0xFF);
        frame[frame.Length - 1] = (byte)(crc >> 8);

        List<byte> message = new List<byte>(frame.Length + 8) { Soh };
        foreach (byte b in frame)
        {
            bool needsEscape;
            switch (b)
            {
                case Soh:
                case Eot:
                case Dle:
                    needsEscape = true;
                    break;
                default:
                    needsEscape = false;
                    break;
            }

            if (needsEscape)
            {
                message.Add(Dle);
            }

            message.Add(b);
        }

        message.Add(Eot);
        // The size check comes after escaping. An empty-data request is 5 bytes. Up to 59 data
        // bytes fit when nothing needs escaping, but only 28 are sure to fit when every byte does.
        if (message.Count > ReportSize)
        {
            throw new InvalidOperationException($"A message of {message.Count} bytes doesn't fit in one {ReportSize}-byte report.");
        }

        return message.ToArray();
    }

    /// <summary>
    /// Decodes the first message in a report, ignoring bytes before the first SOH and after the
    /// EOT. It returns false, with a default command and empty data, on no SOH, no EOT, fewer than
    /// three unescaped bytes or a CRC mismatch.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> report, out BootloaderCommand command, out byte[] data)
    {
        command = default;
        data = Array.Empty<byte>();
        int start = report.IndexOf(Soh);
        if (start < 0)
        {
            return false;
        }

        List<byte> payload = new List<byte>(report.Length);
        bool escaped = false;
        bool complete = false;
        for (int i = start + 1; i < report.Length; i++)
        {
            byte b = report[i];
            if (escaped)
            {
                bool isControl;
                switch (b)
                {
                    case Soh:
                    case Eot:
                    case Dle:
                        isControl = true;
                        break;
                    default:
                        isControl = false;
                        break;
                }

                // A DLE followed by an ordinary byte is kept as both bytes rather than dropped.
                if (!isControl)
                {
                    payload.Add(Dle);
                }

                payload.Add(b);
                escaped = false;
            }
            else if (b == Dle)
            {
                escaped = true;
            }
            else
            {
                if (b == Eot)
                {
                    complete = true;
                    break;
                }

                payload.Add(b);
            }
        }

        if (!complete || payload.Count < 3)
        {
            return false;
        }

        ReadOnlySpan<byte> frame = payload.ToArray().AsSpan(0, payload.Count - 2);
        // CRC bytes are read low byte first, the order Encode writes them.
        ushort crc = (ushort)((payload[payload.Count - 1] << 8) | payload[payload.Count - 2]);
        if (Crc16(frame) != crc)
        {
            return false;
        }

        // After a CRC match the first byte is cast to the command without checking it against the
        // enum's defined values.
        command = (BootloaderCommand)frame[0];
        data = frame.Slice(1).ToArray();
        return true;
    }

    public static byte[] VersionRequest()
    {
        return Encode(BootloaderCommand.Version, ReadOnlySpan<byte>.Empty);
    }

    public static byte[] EraseRequest()
    {
        return Encode(BootloaderCommand.Erase, ReadOnlySpan<byte>.Empty);
    }

    /// <summary>
    /// Sends the record's bytes unchanged as data; Encode throws if the escaped message exceeds one
    /// report.
    /// </summary>
    public static byte[] ProgramRequest(HexRecord record)
    {
        return Encode(BootloaderCommand.Program, record.Bytes);
    }

    public static byte[] JumpToProgramRequest()
    {
        return Encode(BootloaderCommand.JumpToProgram, ReadOnlySpan<byte>.Empty);
    }

    /// <summary>
    /// The payload is the start address and then the length, each 4 bytes little-endian, so the
    /// message is at least 13 bytes.
    /// </summary>
    public static byte[] ReadCrcRequest(uint startAddress, uint length)
    {
        byte[] request = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(0, 4), startAddress);
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(4, 4), length);
        return Encode(BootloaderCommand.ReadCrc, request);
    }
}
