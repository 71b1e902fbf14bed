namespace SelsaRa.App.Utils;

/// <summary>Whether the unit's SoundsList.bin is there, and its size.</summary>
public sealed record SoundsListBinStatus(bool Present, long Length);
