namespace SelsaRa.App.Utils;

/// <summary>
/// The checksum kept in SoundsList.crc: CRC-32 (IEEE) of SoundsList.txt, as 8 hex digits.
/// </summary>
public static class SoundsListCrc
{
    public static string Compute(byte[] bytes)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return (~crc).ToString("X8");
    }
}
