using System.Globalization;

namespace SelsaRa.App.Utils.RemoteFirmware;

/// <summary>
/// Reads an Intel HEX file into its records, checking each line as it goes: a missing
/// colon, a character that isn't hex, a wrong length, or a wrong checksum.
/// The end-of-file record at the end is what tells the caller it has read all of the
/// program's data records.
/// </summary>
public static class IntelHexFile
{
    /// <summary>The records of an Intel HEX file.</summary>
    public static IReadOnlyList<HexRecord> Parse(string text)
    {
        var result = new List<HexRecord>();
        var lines = text.Split('\n');
        var number = 0;

        foreach (var rawLine in lines)
        {
            number++;

            // Trimming also drops the '\r' of CRLF line endings, which splitting on '\n' leaves
            // behind.
            var line = rawLine.Trim();
            // Blank lines are skipped but still counted, so error messages give the line's real
            // position in the file.
            if (line.Length == 0) continue;
            if (line[0] != ':')
                throw new FormatException($"Line {number} doesn't start with a colon.");

            var body = line.AsSpan(1);
            // Ten hex digits is the shortest record: count, two address bytes, type and checksum,
            // with no data.
            if (body.Length % 2 != 0 || body.Length < 10)
                throw new FormatException($"Line {number} isn't a whole number of bytes, or is too short.");

            var bytes = new byte[body.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(body.Slice(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                    throw new FormatException($"Line {number} has a character that isn't a hex digit.");
            }

            // The count byte must match the data actually present: a count of 0x10 needs 16 + 5 =
            // 21 bytes.
            if (bytes.Length != bytes[0] + 5)
                throw new FormatException($"Line {number}: the byte count doesn't match the length of the line.");

            var sum = 0;
            foreach (var b in bytes) sum += b;
            // Every byte, the checksum included, must add up to a multiple of 256; for example,
            // 0x01 + 0xFF = 0x100 passes.
            if ((sum & 0xFF) != 0)
                throw new FormatException($"Line {number}: the checksum is wrong, so the file is damaged.");

            result.Add(new HexRecord(bytes));
        }

        // Requiring the end-of-file record last catches a file that was cut off partway through.
        if (result.Count == 0 || result[^1].Type != HexRecord.EndOfFileType)
            throw new FormatException("The file doesn't end with an end-of-file record, so it may be cut short.");

        return result;
    }
}
