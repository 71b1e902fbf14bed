using System.Text.RegularExpressions;

namespace SelsaRa.App.Utils.RemoteFirmware;

/// <summary>What a program in a file carries about which remote it's for and what it's called.</summary>
public sealed record FirmwareIdentity(string? Model, string? Version)
{
    /// <summary>
    /// Reassembles the program's address space and searches each contiguous run of bytes for the
    /// model tokens and the version string. <c>Model</c> is set only when exactly one distinct
    /// model turns up; <c>Version</c> is the first version found. Either is null otherwise.
    /// </summary>
    public static FirmwareIdentity Read(IReadOnlyList<HexRecord> records)
    {
        // Reassemble the address space first: the strings can run across an extended-address
        // record, so a segment is read as a whole rather than record by record.
        var bytes = new SortedDictionary<uint, byte>();
        uint upper = 0;
        foreach (HexRecord record in records)
        {
            // A type 4 record sets the upper 16 bits for the data records after it; two bytes
            // 0x00, 0x01 give base 0x00010000.
            if (record.Type == HexRecord.ExtendedLinearType)
                upper = (uint)(record.Data[0] << 24) | (uint)record.Data[1] << 16;
            else if (record.Type == HexRecord.DataType)
                for (int i = 0; i < record.DataLength; i++)
                    bytes[upper + (uint)record.Address + (uint)i] = record.Data[i];
        }

        var models = new HashSet<string>();
        string? version = null;
        var buffer = new System.Text.StringBuilder();
        uint? previous = null;

        void Take()
        {
            if (buffer.Length == 0) return;
            string s = buffer.ToString();
            foreach (Match match in ModelString.Matches(s))
                models.Add(match.Groups[1].Value);
            // Only the first version found is kept; later segments can't replace it.
            version ??= ModelVersion.Match(s) is { Success: true } m ? m.Groups[1].Value : null;
            buffer.Clear();
        }

        foreach ((uint address, byte value) in bytes)
        {
            // A gap in addresses ends a segment, so a string is never matched across bytes that
            // aren't adjacent in memory.
            if (previous is uint last && address != last + 1) Take();
            // Each byte becomes one char, so non-ASCII bytes pass through unchanged and the
            // patterns only match ASCII text.
            buffer.Append((char)value);
            previous = address;
        }
        // Flushes the last segment, which no gap follows.
        Take();

        // Two different model tokens make the model unknown rather than picking one.
        return new FirmwareIdentity(models.Count == 1 ? models.First() : null, version);
    }

    /// <summary>The remote's own model token as the program names it, e.g. <c>X360 V%S</c>.</summary>
    private static readonly Regex ModelString =
        new(@"\b(X360|X48) V%S", RegexOptions.Compiled);

    /// <summary>
    /// The version followed by one or more NULs and <c>V%s</c>, e.g. <c>"5.19.14\0V%s"</c>.
    /// </summary>
    private static readonly Regex ModelVersion =
        new(@"(\d+\.\d{2}\.\d{2})\0+V%s", RegexOptions.Compiled);
}
