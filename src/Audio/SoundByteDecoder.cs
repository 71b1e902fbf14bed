using System;

namespace SelsaRa.App.Audio;

/// <summary>
/// Per-byte decoders by file extension.
/// </summary>
internal static class SoundByteDecoder
{
    /// <summary>
    /// The decoder for .wav (unchanged) or .xfp (nibble swap); null for any other extension.
    /// </summary>
    public static Func<byte, byte>? ForExtension(string extension)
    {
        if (extension.Equals(".wav", StringComparison.OrdinalIgnoreCase))
        {
            return b => b;
        }

        if (extension.Equals(".xfp", StringComparison.OrdinalIgnoreCase))
        {
            return b => (byte)(b << 4 | b >> 4);
        }

        return null;
    }
}
