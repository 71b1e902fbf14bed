namespace SelsaRa.App.Utils;

/// <summary>What the OS's own disk tooling reported about a volume, as far as this app uses it.</summary>
/// <param name="FatKind">`"FAT12"`, `"FAT16"` or `"FAT32"`, or `null` if the reported file system wasn't FAT.</param>
/// <param name="BytesPerSector">The volume's bytes per sector, or `null` when not reported.</param>
/// <param name="PartitionStyle">Whether the card has a partition table, or `null` when not reported.</param>
/// <param name="ClusterBytes">The volume's FAT allocation unit in bytes, or `null` when not reported.</param>
/// <param name="PartitionOffsetBytes">Where the card's partition starts, counted from the start of
/// the drive, or `null` when not reported.</param>
public sealed record MacDiskInfo(
    string? FatKind, int? BytesPerSector, CardPartitionStyle? PartitionStyle,
    long? ClusterBytes = null, long? PartitionOffsetBytes = null);
