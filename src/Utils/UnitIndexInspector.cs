using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Reads the on-unit text index files without modifying them. Every read opens the
/// file read-only with <see cref="FileShare.ReadWrite"/> and never writes or deletes.
/// </summary>
public static class UnitIndexInspector
{
    public static UnitIndexStatus? Inspect(ConnectedDevice device)
    {
        try
        {
            // A missing file yields zero counts and is not an error; only I/O and access failures
            // end the inspection.
            var soundsList = ReadIndex(Path.Combine(device.SoundsPath, device.Profile.SoundsListTextFileName));
            var ordered = ReadIndex(Path.Combine(device.SoundsPath, device.Profile.OrderedListFileName));
            // The playlist is read from its own path, not from the sounds folder.
            var playlist = ReadIndex(device.PlaylistPath);
            return new UnitIndexStatus(
                soundsList.Exists, soundsList.Sounds,
                ordered.Exists, ordered.Sounds, ordered.Categories, ordered.EndsCleanly,
                playlist.Exists, playlist.Categories,
                CheckOrderedAgainstFirmware(device),
                ReadCrcState(device),
                File.Exists(Path.Combine(device.SoundsPath, device.Profile.SoundsListCrcFileName)) ? SoundsListBinCheck.Check(device) : null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Unit index inspection", exception);
            // Any I/O or access failure here discards every partial result, so the caller sees
            // either a full status or null.
            return null;
        }
    }

    /// <summary>
    /// Predicts the ordered list from PlayList.txt and SoundsList.txt
    /// (<see cref="OrderedListSimulator.Predict"/>) and compares the prediction with
    /// the ordered list on the unit. Null when an input is missing or a file could not
    /// be read.
    /// </summary>
    private static OrderedListCheck? CheckOrderedAgainstFirmware(ConnectedDevice device)
    {
        try
        {
            string soundsListPath = Path.Combine(device.SoundsPath, device.Profile.SoundsListTextFileName);
            string soundsListCrcPath = Path.Combine(device.SoundsPath, device.Profile.SoundsListCrcFileName);
            string orderedPath = Path.Combine(device.SoundsPath, device.Profile.OrderedListFileName);
            // The prediction needs both text inputs, and the check is also skipped when
            // SoundsList.crc is absent.
            if (!File.Exists(device.PlaylistPath) || !File.Exists(soundsListPath) || !File.Exists(soundsListCrcPath))
            {
                return null;
            }

            OrderedListPrediction prediction = OrderedListSimulator.Predict(
                ReadText(device.PlaylistPath), ReadText(soundsListPath));

            int? actualLineCount = null;
            int? firstDifference = null;
            // Without an ordered list on the unit, the prediction counts are still reported, and
            // the actual count and first difference stay null.
            if (File.Exists(orderedPath))
            {
                List<string> actualLines = OrderedListSimulator.ReadLines(ReadText(orderedPath));
                actualLineCount = actualLines.Count;
                // Only the overlapping lines are compared here; a length mismatch is handled
                // below.
                int compared = Math.Min(actualLines.Count, prediction.Lines.Count);
                for (int index = 0; index < compared; index++)
                {
                    if (!string.Equals(actualLines[index], prediction.Lines[index], StringComparison.Ordinal))
                    {
                        // Line numbers are 1-based, so a mismatch at the first line reports 1.
                        firstDifference = index + 1;
                        break;
                    }
                }

                // The shorter side also "differs" from its first missing line.
                if (firstDifference is null && actualLines.Count != prediction.Lines.Count)
                {
                    // Example: 5 lines on the unit and 7 predicted, with the first 5 equal,
                    // reports line 6.
                    firstDifference = compared + 1;
                }
            }

            return new OrderedListCheck(
                prediction.Lines.Count, prediction.PlaylistLines,
                prediction.StoppedAtPlaylistLine, actualLineCount, firstDifference);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("OrderedList.txt firmware check", exception);
            return null;
        }
    }

    /// <summary>
    /// Compares the checksum saved in SoundsList.crc with the one computed over
    /// SoundsList.txt, ignoring case.
    /// </summary>
    private static SoundsListCrcState ReadCrcState(ConnectedDevice device)
    {
        try
        {
            string soundsListPath = Path.Combine(device.SoundsPath, device.Profile.SoundsListTextFileName);
            string soundsListCrcPath = Path.Combine(device.SoundsPath, device.Profile.SoundsListCrcFileName);
            if (!File.Exists(soundsListPath) || !File.Exists(soundsListCrcPath))
            {
                return SoundsListCrcState.NotChecked;
            }

            // The saved value is trimmed so that a trailing newline or spaces in the file do not
            // cause a mismatch.
            string saved = ReadText(soundsListCrcPath).Trim();
            // The text is re-encoded with the same helper that decoded it, so the checksum covers
            // bytes matching how the file was read.
            string computed = SoundsListCrc.Compute(OrderedListSimulator.EncodeBytes(ReadText(soundsListPath)));

            if (string.Equals(saved, computed, StringComparison.OrdinalIgnoreCase))
            {
                return SoundsListCrcState.Matches;
            }

            // A mismatch is logged without an exception so that the inspection still returns a
            // status.
            ErrorLog.Write("SoundsList.crc does not match SoundsList.txt (one of them was damaged or edited since the unit wrote them)", null);
            return SoundsListCrcState.Differs;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("SoundsList.crc check", exception);
            return SoundsListCrcState.NotChecked;
        }
    }

    /// <summary>
    /// The file's raw bytes, opened read-only with full sharing and decoded with
    /// <see cref="OrderedListSimulator.DecodeBytes"/>.
    /// </summary>
    private static string ReadText(string path)
    {
        // The file is read in full as bytes first so that decoding goes through the shared decoder
        // instead of a StreamReader default.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return OrderedListSimulator.DecodeBytes(memory.ToArray());
    }

    private static Counts ReadIndex(string path)
    {
        if (!File.Exists(path))
        {
            // A missing file reports zero sounds and categories and counts as ending cleanly.
            return new Counts(false, 0, 0, true);
        }

        int sounds = 0;
        int categories = 0;
        string? lastNonBlank = null;

        // Read-only, full sharing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Whitespace-only lines are skipped and never become the last non-blank line.
            if (line.Trim().Length == 0)
            {
                continue;
            }

            lastNonBlank = line;

            // A line starting with a tab or space is a sound line; any other is a
            // category line.
            if (line[0] is '\t' or ' ')
            {
                // Sound lines without a digit run after their last comma are not counted, but the
                // loop still continues past them.
                if (IsWellFormed(line))
                {
                    sounds++;
                }
            }
            else
            {
                categories++;
            }
        }

        // Clean unless the last non-blank line is a sound line that is not well formed.
        bool endsCleanly = lastNonBlank is null ||
            lastNonBlank[0] is not ('\t' or ' ') || IsWellFormed(lastNonBlank);

        return new Counts(true, sounds, categories, endsCleanly);
    }

    /// <summary>True when the text after the last comma is a non-empty run of digits.</summary>
    private static bool IsWellFormed(string line)
    {
        int comma = line.LastIndexOf(',');
        // A comma at the end leaves an empty digit run, which is not well formed.
        if (comma < 0 || comma == line.Length - 1)
        {
            return false;
        }

        for (int index = comma + 1; index < line.Length; index++)
        {
            // char.IsDigit also accepts non-ASCII Unicode decimal digits.
            if (!char.IsDigit(line[index]))
            {
                return false;
            }
        }

        return true;
    }

    private readonly record struct Counts(bool Exists, int Sounds, int Categories, bool EndsCleanly);
}
