namespace SelsaRa.App.Audio;

/// <summary>
/// .xfp files are WAV files with every byte nibble-swapped.
/// </summary>
internal static class XfpNibbleSwap
{
    /// <summary>
    /// Returns a decoded copy of an .xfp header (each byte's nibbles swapped).
    /// </summary>
    public static byte[] SwappedCopy(byte[] header)
    {
        byte[] decoded = new byte[header.Length];
        for (int i = 0; i < header.Length; i++)
        {
            decoded[i] = (byte)(header[i] << 4 | header[i] >> 4);
        }

        return decoded;
    }
}
