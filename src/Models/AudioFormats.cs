using System.Collections.Generic;

namespace SelsaRa.App.Models;

/// <summary>
/// Sound file extensions the unit plays (with the leading dot).
/// </summary>
public static class AudioFormats
{
    public static IReadOnlyList<string> CompatibleExtensions { get; } = [".wav", ".xfp", ".16b", ".24b", ".32b"];
}
