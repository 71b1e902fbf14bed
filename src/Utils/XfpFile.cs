namespace SelsaRa.App.Utils;

/// <summary>
/// The .xfp container is a WAV with every byte nibble-swapped; the swap is its own inverse,
/// so the same call turns .xfp into .wav and back.
/// </summary>
public static class XfpFile
{
    /// <summary>The header read from an .xfp file, as the plain WAV header.</summary>
    public static byte[] ToLittleEndianHeader(byte[] header) => Audio.XfpNibbleSwap.SwappedCopy(header);

    /// <summary>Writes the nibble-swapped copy of one file to another.</summary>
    public static void Convert(string sourcePath, string destinationPath) =>
        File.WriteAllBytes(destinationPath, Audio.XfpNibbleSwap.SwappedCopy(File.ReadAllBytes(sourcePath)));
}
