/*
 * Renders a byte count as a readable size in 1024-based units, from bytes up to terabytes.
 */
namespace SelsaRa.App.Utils;

public static class ByteSizeFormatter
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    public static string Format(long bytes)
    {
        double value = bytes;
        int index = 0;

        while (value >= 1024 && index < Units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        // For example, 1536 divides once to 1.5 and prints "1.5 KB".
        return $"{value:0.##} {Units[index]}";
    }
}
