namespace SelsaRa.App.Utils;

/// <summary>
/// The .xfp container is a WAV with every byte nibble-swapped; the swap is its own inverse,
/// so the same call turns .xfp into .wav and back.
/// </summary>
public static class XfpFile
{
    /// <summary>The nibble-swapped copy of some bytes: an .xfp header as the plain WAV header, and back.</summary>
    public static byte[] SwappedCopy(byte[] bytes) => Audio.XfpNibbleSwap.SwappedCopy(bytes);

    /// <summary>Writes the nibble-swapped copy of one file to another.</summary>
    public static void Convert(string sourcePath, string destinationPath) =>
        File.WriteAllBytes(destinationPath, Audio.XfpNibbleSwap.SwappedCopy(File.ReadAllBytes(sourcePath)));
}
