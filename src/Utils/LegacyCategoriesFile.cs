namespace SelsaRa.App.Utils;

// A category's name (e.g. "I/O ERRORS") followed by the three-digit number of
// each sound filed under it. A line that starts with a digit but has no
// category above it, or fewer than three leading digits, is counted as unusable.
public static class LegacyCategoriesFile
{
    public static LegacyCategoriesParse Parse(IEnumerable<string> lines)
    {
        var groups = new List<(string Name, List<string> Ids)>();
        var unusable = 0;
        foreach (var raw in lines)
        {
            // Trimming again after stripping a byte order mark removes any whitespace that
            // followed it.
            var line = raw.Trim().TrimStart('\uFEFF').Trim();
            if (line.Length == 0) continue;
            if (char.IsAsciiDigit(line[0]))
            {
                // Only the first three digits are kept as the id. Anything after them on the line
                // is dropped.
                if (groups.Count == 0 || line.Length < 3 || !line.Take(3).All(char.IsAsciiDigit))
                    unusable++;
                else
                    groups[^1].Ids.Add(line[..3]);
            }
            else
            {
                // Any line not starting with a digit opens a new category. A repeated name makes a
                // separate entry, and a category with no ids is still returned.
                groups.Add((line, []));
            }
        }

        return new LegacyCategoriesParse(
            groups.Select(c => new LegacyCategory(c.Name, c.Ids)).ToList(),
            unusable);
    }
}

public sealed record LegacyCategory(string Name, IReadOnlyList<string> Ids);
public sealed record LegacyCategoriesParse(IReadOnlyList<LegacyCategory> Categories, int UnusableLines);
// One recording as it will sit on the unit: what it is taken from, what it
// will be called, whether it needs converting and how long its source is
public sealed record PlannedLegacySound(string SourceName, string DestName, bool NeedsConversion, long SourceLength);
public sealed record PlannedLegacyFolder(string? Name, IReadOnlyList<PlannedLegacySound> Sounds);
public sealed record LegacySourceFile(string Name, long Length);
