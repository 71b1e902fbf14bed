namespace SelsaRa.App.Utils.RemoteFirmware;

/// <summary>
/// The program image from an Intel HEX file: 5,000,000 bytes, with 0xFF where the file leaves a gap,
/// a bootloader protocol checksum of the program, and the range the program occupies.
/// </summary>
public sealed class RemoteProgramImage
{
    /// <summary>Program data at or above this address is left out of the image.</summary>
    public const uint BootSectorBegin = 0x9FC0_0000;

    /// <summary>The address the first byte of the image stands for.</summary>
    private const uint ImageBaseAddress = 0x9D00_1E00;

    /// <summary>The size of the image in bytes.</summary>
    private const int ImageSize = 5_000_000;

    private readonly IReadOnlyList<HexRecord> _records;
    private readonly uint _begin;
    private readonly uint _length;
    private readonly ushort _crc;

    private RemoteProgramImage(IReadOnlyList<HexRecord> records, uint begin, uint length, ushort crc)
    {
        _records = records;
        _begin = begin;
        _length = length;
        _crc = crc;
    }

    /// <summary>The records the image was built from.</summary>
    public IReadOnlyList<HexRecord> Records => _records;

    /// <summary>The first address of the program data, rounded down to a 4-byte boundary.</summary>
    public uint StartAddress => _begin;

    /// <summary>How many bytes of program data the image holds.</summary>
    public uint Length => _length;

    /// <summary>The checksum the bootloader checks the written program against.</summary>
    public ushort Crc => _crc;

    public static RemoteProgramImage FromRecords(IReadOnlyList<HexRecord> records)
    {
        var image = new byte[ImageSize];
        // Bytes the file never writes stay 0xFF, as in erased flash, and the checksum covers them
        // too.
        Array.Fill(image, (byte)0xFF);

        uint linearBase = 0, segmentBase = 0;
        // These start values mean "no data seen yet"; the check after the loop relies on them.
        uint end = 0, begin = uint.MaxValue;

        foreach (var record in records)
        {
            switch (record.Type)
            {
                case HexRecord.DataType:
                    // The sum is taken first, then the top bit is forced on, so 0x1D00_0000 +
                    // 0x1E00 becomes 0x9D00_1E00.
                    var address = record.Address + linearBase + segmentBase | 0x8000_0000;
                    if (address < BootSectorBegin)
                    {
                        var lastByte = address + (uint)record.DataLength;

                        end = Math.Max(end, lastByte);
                        begin = Math.Min(begin, address);

                        // An address below ImageBaseAddress wraps to a very large value, so the
                        // range check below rejects it.
                        var offset = address - ImageBaseAddress;

                        if (offset + record.DataLength > ImageSize)
                            throw new InvalidOperationException("The file has program data outside the range this updater supports.");

                        record.Data.CopyTo(image.AsSpan((int)offset));
                    }

                    break;
                case HexRecord.ExtendedSegmentType:
                    // Bytes 0x12 and 0x34 give segment 0x1234, a base of 0x0001_2340; this base
                    // replaces any linear base.
                    segmentBase = ((uint)record.Data[0] << 8 | record.Data[1]) << 4;
                    linearBase = 0;
                    break;
                case HexRecord.ExtendedLinearType:
                    // Bytes 0x1D and 0x00 give 0x1D00_0000, which becomes 0x9D00_0000 once the top
                    // bit is set.
                    linearBase = (uint)record.Data[0] << 24 | (uint)record.Data[1] << 16;
                    segmentBase = 0;
                    break;
                default:
                    // Any other record type clears both bases, so later data records use their
                    // 16-bit address alone.
                    segmentBase = linearBase = 0;
                    break;
            }
        }

        // This fails when every data record lies at or above BootSectorBegin, or when there are no
        // data records.
        if (end == 0 || begin == uint.MaxValue)
            throw new InvalidOperationException("The file holds no program data.");

        // The bootloader's checksum works only on whole 4-byte words.
        begin -= begin % 4;
        end = (end + 3) & ~3u;
        var length = end - begin;

        // The checksum runs over the image from the rounded start, including any 0xFF gap bytes
        // inside the range.
        var crc = BootloaderProtocol.Crc16(image.AsSpan((int)(begin - ImageBaseAddress), (int)length));

        return new RemoteProgramImage(records, begin, length, crc);
    }
}
