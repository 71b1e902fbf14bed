/*
 * Reads facts about a mounted macOS volume by running diskutil's info command and turning its
 * output into a MacDiskInfo. Read first asks for the volume's plist and parses its top-level
 * dictionary into strings. It then asks for the parent whole disk's plist to learn the partition
 * scheme. Describe picks the filesystem kind, sector size, cluster size and partition offset from
 * the volume map. When either of the last two is missing, the plain-text output fills only the
 * gaps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace SelsaRa.App.Utils;

public static class MacDiskInfoReader {
    private const string DiskutilPath = "/usr/sbin/diskutil";
    private const int CommandTimeoutMilliseconds = 5_000;

    /// <summary>
    /// Returns null off macOS, when a diskutil run fails, or when the volume plist cannot be
    /// parsed. Any exception is logged and also turns into null, so callers only have to handle
    /// null.
    /// </summary>
    public static MacDiskInfo? Read(string mountPath) {
        if (!OperatingSystem.IsMacOS()) {
            return null;
        }

        try {
            var volumePlist = RunDiskutil(mountPath, xml: true);
            if (volumePlist is null) {
                return null;
            }

            var volume = Parse(volumePlist);
            if (volume is null) {
                return null;
            }

            CardPartitionStyle? style = null;
            // A missing or blank ParentWholeDisk only leaves the partition style null. The trimmed
            // name becomes a device path such as "/dev/disk4".
            if (volume.TryGetValue("ParentWholeDisk", out var parentDisk) && !string.IsNullOrWhiteSpace(parentDisk)) {
                var diskPlist = RunDiskutil($"/dev/{parentDisk.Trim()}", xml: true);
                if (diskPlist is not null
                    && Parse(diskPlist) is { } disk
                    && disk.TryGetValue("Content", out var content)) {
                    style = SchemeToStyle(content);
                }
            }

            var result = Describe(volume, style);
            // Values found in the plist take priority. For example, if the plist gave a cluster
            // size of 4096 but no offset, only the offset is taken from the text output.
            if (result.ClusterBytes is null || result.PartitionOffsetBytes is null) {
                var text = RunDiskutil(mountPath, xml: false);
                var parsed = text is null ? (null, null) : ParseText(text);
                result = result with {
                    ClusterBytes = result.ClusterBytes ?? parsed.Cluster,
                    PartitionOffsetBytes = result.PartitionOffsetBytes ?? parsed.PartitionOffset,
                };
            }
            return result;
        } catch (Exception ex) {
            ErrorLog.Write("Card check (diskutil)", ex);
            return null;
        }
    }

    public static MacDiskInfo Describe(IReadOnlyDictionary<string, string> volume, CardPartitionStyle? style) {
        string? kind = null;
        // The keys are tried in this order, and the first one whose value names a FAT variant
        // wins.
        foreach (var key in new[] { "FilesystemName", "FilesystemUserVisibleName", "Content" }) {
            if (!volume.TryGetValue(key, out var text) || FatKindOf(text) is not { } found) {
                continue;
            }
            kind = found;
            break;
        }

        int? sectorBytes = null;
        if (volume.TryGetValue("DeviceBlockSize", out var rawSector)
            && int.TryParse(rawSector, out var parsedSector)
            && parsedSector > 0) {
            sectorBytes = parsedSector;
        }

        return new MacDiskInfo(
            kind,
            sectorBytes,
            style,
            Positive(volume, "VolumeAllocationBlockSize", "AllocationBlockSize", "ClusterSize"),
            Positive(volume, "PartitionMapPartitionOffset", "PartitionOffset"));
    }

    /// <summary>
    /// Returns the value of the first key that parses as a long greater than zero. For example,
    /// VolumeAllocationBlockSize "0" followed by ClusterSize "4096" gives 4096.
    /// </summary>
    private static long? Positive(IReadOnlyDictionary<string, string> dictionary, params string[] keys) {
        foreach (var key in keys) {
            if (dictionary.TryGetValue(key, out var raw) && long.TryParse(raw, out var value) && value > 0) {
                return value;
            }
        }
        return null;
    }

    public static (long? Cluster, long? PartitionOffset) ParseText(string text) {
        long? cluster = null;
        long? partitionOffset = null;

        foreach (var line in (text ?? "").Split('\n')) {
            var trimmed = line.Trim();
            var colon = trimmed.IndexOf(':');
            if (colon < 0) {
                continue;
            }
            var label = trimmed[..colon].Trim();
            // Only the digits right after the colon count, so "Allocation Block Size: 32768 Bytes"
            // yields 32768. A line whose value does not start with a digit is skipped.
            var digits = new string(trimmed[(colon + 1)..].Trim().TakeWhile(char.IsDigit).ToArray());
            if (digits.Length == 0 || !long.TryParse(digits, out var value) || value <= 0) {
                continue;
            }

            // The ??= operator keeps the first matching line, so a later line with the same label
            // cannot overwrite it.
            if (label.Equals("Allocation Block Size", StringComparison.OrdinalIgnoreCase)) {
                cluster ??= value;
            } else if (label.Equals("Partition Offset", StringComparison.OrdinalIgnoreCase)) {
                partitionOffset ??= value;
            }
        }

        return (cluster, partitionOffset);
    }

    public static string? FatKindOf(string text) {
        // Separators are removed before the checks, so "MS-DOS FAT32" becomes "MSDOSFAT32" and is
        // reported as FAT32.
        var normalized = text.Replace("_", "").Replace(" ", "").Replace("-", "").ToUpperInvariant();
        if (normalized.Contains("FAT32")) {
            return "FAT32";
        }
        if (normalized.Contains("FAT16")) {
            return "FAT16";
        }
        if (normalized.Contains("FAT12")) {
            return "FAT12";
        }
        return null;
    }

    /// <summary>
    /// FDisk and GUID are checked before the generic "partition_scheme" test because scheme names
    /// such as "GUID_partition_scheme" also contain it.
    /// </summary>
    public static CardPartitionStyle? SchemeToStyle(string content) {
        if (content.Contains("FDisk", StringComparison.OrdinalIgnoreCase)) {
            return CardPartitionStyle.Mbr;
        }
        if (content.Contains("GUID", StringComparison.OrdinalIgnoreCase)) {
            return CardPartitionStyle.Gpt;
        }
        if (content.Contains("partition_scheme", StringComparison.OrdinalIgnoreCase)) {
            return CardPartitionStyle.Other;
        }
        return null;
    }

    public static Dictionary<string, string>? Parse(string plistXml) {
        if (string.IsNullOrWhiteSpace(plistXml)) {
            return null;
        }

        XDocument document;
        try {
            // Plist output starts with a DOCTYPE. Ignoring DTDs with no resolver lets it load
            // without fetching anything, and malformed XML returns null.
            var settings = new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
            };
            using var reader = XmlReader.Create(new StringReader(plistXml), settings);
            document = XDocument.Load(reader);
        } catch (XmlException) {
            return null;
        }

        var dict = document.Root?.Element("dict");
        if (dict is null) {
            return null;
        }

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        string? pendingKey = null;

        // Each key element is paired with the next non-key element. A key followed directly by
        // another key is dropped, and for a repeated key the last value wins.
        foreach (var element in dict.Elements()) {
            if (element.Name == "key") {
                pendingKey = element.Value;
            } else if (pendingKey is not null) {
                // The true and false elements are empty, so their element name is stored as the
                // value. A nested dict or array is stored as its concatenated text.
                result[pendingKey] = element.Name.LocalName is "true" or "false"
                    ? element.Name.LocalName
                    : element.Value;
                pendingKey = null;
            }
        }
        return result;
    }

    private static string? RunDiskutil(string pathOrDevice, bool xml = true) {
        var startInfo = new ProcessStartInfo(DiskutilPath) {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        startInfo.ArgumentList.Add("info");
        if (xml) {
            startInfo.ArgumentList.Add("-plist");
        }
        startInfo.ArgumentList.Add(pathOrDevice);

        using var process = Process.Start(startInfo);
        if (process is null) {
            return null;
        }
        // Reading stdout starts before the wait, so a child that fills the pipe cannot stall until
        // the timeout.
        var reading = process.StandardOutput.ReadToEndAsync();
        // After five seconds the process is killed and null is returned. A nonzero exit code also
        // gives null.
        if (!process.WaitForExit(CommandTimeoutMilliseconds)) {
            try {
                process.Kill();
            } catch (InvalidOperationException) {
                // Already gone.
            }
            return null;
        }
        return process.ExitCode == 0 ? reading.GetAwaiter().GetResult() : null;
    }
}
