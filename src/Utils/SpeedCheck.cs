namespace SelsaRa.App.Utils;

/// <summary>
/// One speed-check file this program could not measure.
/// </summary>
/// <param name="Name">The file's name on the card.</param>
/// <param name="Reason">What went wrong reading it.</param>
public sealed record SpeedFailure(string Name, string Reason);

/// <summary>
/// One speed-check file and how long this program took to read it off the card.
/// </summary>
/// <param name="Name">The file's name on the card, for example 1080p_0020.TS or 44.1k_16b_5.wav.</param>
/// <param name="Bytes">How many bytes of the file were read.</param>
/// <param name="Seconds">How long reading the file took.</param>
/// <param name="LongestPauseSeconds">The single longest gap, in seconds, between blocks.</param>
/// <param name="Pauses">How many separate pauses were seen.</param>
/// <param name="CachedRead">True when the raw read was refused and the check measured the cached file instead; false when the file was read raw.</param>
public sealed record SpeedFile(string Name, long Bytes, double Seconds, double LongestPauseSeconds, int Pauses, bool CachedRead = false)
{
    /// <summary>Megabytes per second, in binary megabytes the way Windows' own Properties dialog reports them.</summary>
    public double MegabytesPerSecond =>
        Seconds > 0 ? Bytes / 1_048_576.0 / Seconds : 0;

    /// <summary>
    /// True when a raw read still came in faster than 60 MB/s, so the number most likely reflects
    /// memory rather than the card.
    /// </summary>
    public bool FromMemory => !CachedRead && MegabytesPerSecond > 60;
}
