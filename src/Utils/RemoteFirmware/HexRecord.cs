namespace SelsaRa.App.Utils.RemoteFirmware;

/// <summary>
/// One Intel HEX record: the data length, address, record type, data, and checksum.
/// A record type of 1 ends the file (<see cref="IntelHexFile.Parse"/> requires one) and a record of type 2 or 4 sets the rest
/// of the address from its two shifted bytes.
/// </summary>
public sealed class HexRecord(byte[] bytes)
{
    public const byte DataType = 0;
    public const byte EndOfFileType = 1;
    public const byte ExtendedSegmentType = 2;
    public const byte ExtendedLinearType = 4;

    private readonly byte[] _bytes = bytes;

    /// <summary>The record exactly as it was read off the file.</summary>
    public byte[] Bytes => _bytes;

    public int DataLength => Bytes[0];

    /// <summary>
    /// The address is stored high byte first, so bytes 0x12 and 0x34 give 0x1234.
    /// </summary>
    public ushort Address => (ushort)(Bytes[1] << 8 | Bytes[2]);

    public byte Type => Bytes[3];

    /// <summary>
    /// Data follows the four header bytes (count, two address bytes, type); the checksum byte after
    /// it is left out.
    /// </summary>
    public ReadOnlySpan<byte> Data => Bytes.AsSpan(4, DataLength);
}
