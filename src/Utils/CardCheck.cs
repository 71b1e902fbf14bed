/*
 * Checks a mounted card against the format the unit expects. Check first needs the drive to be
 * ready. On Windows it reads the raw volume's boot sector for the FAT layout. It then gathers the
 * file system, label, size, dirty flag and disk info into CardFacts, and turns any mismatch into
 * findings. CardCheckResult condenses those findings into a headline and a one-line description of
 * the layout.
 */
namespace SelsaRa.App.Utils;

public sealed record CardLayout(
    int BytesPerSector,
    int SectorsPerCluster,
    int FatCount,
    int ReservedSectors,
    CardPartitionStyle? PartitionStyle,
    long? PartitionOffsetBytes,
    byte? MbrPartitionType
)
{
    /// <summary>
    /// Widened to long before multiplying; 512-byte sectors with 64 sectors per cluster give 32768.
    /// </summary>
    public long ClusterBytes => (long)BytesPerSector * SectorsPerCluster;
}

public sealed record CardFacts(
    string FileSystem, string VolumeLabel, long TotalBytes, VolumeDirtyState Dirty,
    CardLayout? Layout, string? LayoutUnavailableReason, MacDiskInfo? Disk = null
);

public sealed record CardFinding(
    CardFindingSeverity Severity, string Text, bool SuggestsReformat = false
);

public sealed record CardCheckResult(
    CardFacts Facts,
    IReadOnlyList<CardFinding> Findings
)
{
    /// <summary>Whether any finding is a problem.</summary>
    public bool HasProblems => Findings.Any(f => f.Severity == CardFindingSeverity.Problem);

    /// <summary>Whether any finding suggests a reformat.</summary>
    public bool OffersReformat => Findings.Any(f => f.SuggestsReformat);

    /// <summary>
    /// Counts warnings and problems together; findings of any other severity don't add to it.
    /// </summary>
    public int ThingsToLookAt =>
        Findings.Count(f => f.Severity is CardFindingSeverity.Warning or CardFindingSeverity.Problem);

    /// <summary>
    /// Two such findings give "2 things to look at."
    /// </summary>
    public string Headline => ThingsToLookAt switch
    {
        0 => "Your card's format looks right.",
        1 => "One thing to look at.",
        _ => $"{ThingsToLookAt} things to look at.",
    };

    /// <summary>
    /// Uses the boot-sector layout if it was read. Otherwise it uses the disk info, when that gives
    /// a FAT kind, sector size or partition style. Otherwise it uses the reason the layout wasn't
    /// read. An example result is "FAT32, 32 KB clusters, 2 FATs, 512-byte sectors".
    /// </summary>
    public string Describe()
    {
        var parts = new List<string> { Facts.FileSystem };
        if (Facts.Layout is { } layout)
        {
            parts.Add(CardCheck.FormatBytes(layout.ClusterBytes) + " clusters");
            parts.Add($"{layout.FatCount} FAT{(layout.FatCount == 1 ? "" : "s")}");
            parts.Add($"{layout.BytesPerSector}-byte sectors");
            if (layout.PartitionStyle is { } style)
            {
                // Shown as two uppercase hex digits, so type 12 becomes " (type 0x0C)".
                string type = layout.MbrPartitionType is { } mbrType ? $" (type 0x{mbrType:X2})" : "";
                parts.Add(style.ToString().ToUpperInvariant() + type);
            }
            if (layout.PartitionOffsetBytes is { } offset)
                parts.Add("partition starts at " + CardCheck.FormatBytes(offset));
        }
        else if (Facts.Disk is { } disk && (disk.FatKind is not null || disk.BytesPerSector is not null || disk.PartitionStyle is not null))
        {
            if (disk.FatKind is { } kind) parts.Add(kind);
            if (disk.BytesPerSector is { } sector) parts.Add($"{sector}-byte sectors");
            if (disk.ClusterBytes is { } cluster) parts.Add(CardCheck.FormatBytes(cluster) + " clusters");
            if (disk.PartitionStyle is { } style) parts.Add(style.ToString().ToUpperInvariant());
            if (disk.PartitionOffsetBytes is { } offset) parts.Add("partition starts at " + CardCheck.FormatBytes(offset));
            // Cluster size isn't part of this branch's entry test, so its absence is stated rather
            // than left silent.
            if (disk.ClusterBytes is null) parts.Add("cluster size not read");
        }
        else if (Facts.LayoutUnavailableReason is { } why)
            parts.Add("layout not read (" + why + ")");
        return string.Join(", ", parts);
    }
}

/// <summary>
/// Checks the unit's card against the format the unit expects: FAT32 with 32 KB clusters.
/// </summary>
public static class CardCheck
{
    /// <summary>
    /// 32768 bytes.
    /// </summary>
    private const long ExpectedClusterBytes = 32 * 1024;

    public static string FormatBytes(long bytes) => ByteSizeFormatter.Format(bytes);

    /// <summary>
    /// The card's facts and findings, or null when the drive can't be read.
    /// </summary>
    public static CardCheckResult? Check(Models.ConnectedDevice device)
    {
        var drive = device.Drive;
        // Callers get null, not a result, for a drive that isn't ready.
        if (!drive.IsReady)
            return null;

        string? reason = null;
        CardLayout? layout = null;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // The volume's boot sector holds the FAT layout (BIOS parameter block).
                using var volume = new FileStream(@"\\.\" + drive.Name.TrimEnd('\\', '/'), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The first 512 bytes of the volume are its boot sector; ReadWrite sharing lets
                // the open succeed while the volume is mounted.
                var sector = new byte[512];
                volume.ReadExactly(sector);
                // Fields come from fixed offsets: bytes per sector at 11, sectors per cluster at
                // 13, reserved sectors at 14, FAT count at 16. Partition fields stay null because
                // the volume itself carries no partition table.
                layout = new CardLayout(BitConverter.ToUInt16(sector, 11), sector[13], sector[16], BitConverter.ToUInt16(sector, 14), null, null, null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Layout stays null and the message is kept so Describe can say why.
                reason = ex.Message;
            }
        }
        else
        {
            // No boot sector is read here; the cluster size can still come from the disk info.
            reason = "not available on this platform";
        }

        var facts = new CardFacts(drive.DriveFormat, device.VolumeLabel, drive.TotalSize, VolumeDirtyFlag.Query(drive.Name),
            layout, reason, MacDiskInfoReader.Read(drive.RootDirectory.FullName));

        var findings = new List<CardFinding>();
        // Linux names every FAT "vfat", so there FAT16 and FAT32 can't be told apart.
        bool fat32 = facts.FileSystem is "FAT32" or "vfat" || facts.Disk?.FatKind == "FAT32";
        if (!fat32)
            findings.Add(new CardFinding(CardFindingSeverity.Problem, $"The card is formatted as {facts.FileSystem}; the unit needs FAT32.", true));
        // The boot-sector layout wins over disk info; with neither, no cluster finding is made. A
        // 4096-byte cluster yields a warning naming 4 KB against 32 KB.
        long? cluster = layout?.ClusterBytes ?? facts.Disk?.ClusterBytes;
        if (cluster is long bytes && bytes != ExpectedClusterBytes)
            findings.Add(new CardFinding(CardFindingSeverity.Warning, $"The card uses {FormatBytes(bytes)} clusters; the unit works best with {FormatBytes(ExpectedClusterBytes)}.", true));
        // Only the Dirty state warns, and this warning doesn't suggest a reformat.
        if (facts.Dirty == VolumeDirtyState.Dirty)
            findings.Add(new CardFinding(CardFindingSeverity.Warning, "The card wasn't removed safely last time. Eject it before unplugging."));
        // With no findings, the headline reads "Your card's format looks right."
        return new CardCheckResult(facts, findings);
    }
}
