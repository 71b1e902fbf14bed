/*
 * Checks the remote's firmware tools. It covers the CRC and message framing in BootloaderProtocol,
 * the parsing in IntelHexFile, and RemoteProgramImage, which builds an address range and CRC from
 * hex records.
 */
using System.Text;
using SelsaRa.App.Utils.RemoteFirmware;

namespace SelsaRa.App.Tests;

public class RemoteFirmwareTests
{
    [Fact]
    public void Crc16_MatchesTheCcittCheckValue()
    {
        // The ASCII digits 123456789 are the usual check input for a CRC. The expected value pins
        // the polynomial, start value and bit order together, so changing any one fails here.
        Assert.Equal(0x31C3, BootloaderProtocol.Crc16(Encoding.ASCII.GetBytes("123456789")));
    }

    [Fact]
    public void Encode_EscapesControlBytes_AndTryDecodeRestoresThem()
    {
        // Mixes bytes in the control range with an ordinary one, so decoding must undo any
        // escaping that framing applies.
        byte[] data = [0x01, 0x04, 0x10, 0x7F];
        var frame = BootloaderProtocol.Encode(BootloaderCommand.Program, data);

        Assert.Equal(BootloaderProtocol.Soh, frame[0]);
        Assert.Equal(BootloaderProtocol.Eot, frame[^1]);
        Assert.True(BootloaderProtocol.TryDecode(frame, out var command, out var decoded));
        Assert.Equal(BootloaderCommand.Program, command);
        Assert.Equal(data, decoded);
    }

    [Fact]
    public void TryDecode_RejectsADamagedCrcAndAMissingEot()
    {
        var frame = BootloaderProtocol.ReadCrcRequest(0x9D001E00, 16);
        var damaged = (byte[])frame.Clone();
        // Flipping one bit inside the frame must make the CRC check fail.
        damaged[3] ^= 0x20;

        Assert.False(BootloaderProtocol.TryDecode(damaged, out _, out _));
        // Dropping the last byte removes the Eot, and such a frame must be rejected too.
        Assert.False(BootloaderProtocol.TryDecode(frame.AsSpan(0, frame.Length - 1), out _, out _));
    }

    [Fact]
    public void Encode_RefusesAMessageLargerThanOneReport()
    {
        // Forty 0x10 bytes don't fit in one report, and Encode throws rather than splitting them.
        Assert.Throws<InvalidOperationException>(() => BootloaderProtocol.Encode(BootloaderCommand.Program, new byte[40].Select(_ => (byte)0x10).ToArray()));
    }

    [Fact]
    public void IntelHexFile_ReportsBadChecksumAndMissingEndRecord()
    {
        // The first text has a wrong data checksum, F1 instead of F2.
        Assert.Throws<FormatException>(() => IntelHexFile.Parse(":0400000001020304F1\n:00000001FF\n"));
        // Here the checksum is right (0x04+0x01+0x02+0x03+0x04 is 0x0E, whose two's complement is
        // 0xF2), but there is no end record.
        Assert.Throws<FormatException>(() => IntelHexFile.Parse(":0400000001020304F2\n"));
        // This text fails because its data record lacks the leading colon.
        Assert.Throws<FormatException>(() => IntelHexFile.Parse("0400000001020304F2\n:00000001FF\n"));
    }

    [Fact]
    public void RemoteProgramImage_RoundsTheRangeToWholeWords()
    {
        // Extended linear base 0x1D00, then 5 data bytes at 0x1E01: the range covers 0x9D001E00..0x9D001E08.
        var records = IntelHexFile.Parse(":020000041D00DD\n:051E0100AABBCCDDEEE0\n:00000001FF\n");
        var image = RemoteProgramImage.FromRecords(records);

        Assert.Equal(0x9D001E00u, image.StartAddress);
        Assert.Equal(8u, image.Length);
        // The range is widened to whole words. Address 0x1E00 and the two bytes after the data are
        // filled with 0xFF, and the CRC covers the padded range.
        byte[] expected = [0xFF, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF, 0xFF];
        Assert.Equal(BootloaderProtocol.Crc16(expected), image.Crc);
    }
}
