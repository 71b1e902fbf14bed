/*
 * Checks that ByteSizeFormatter.Format steps by 1024 per unit up to terabytes, under the invariant
 * culture so the decimal separator is a dot.
 */
using System.Globalization;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class ByteSizeFormatterTests
{
    [Fact]
    public void Format_StepsBy1024UpToTerabytes()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // 1536 / 1024 gives 1.5 KB, and 5L << 50 is 5 × 1024⁵ bytes, which shows as 5120 TB
            // because no larger unit follows.
            Assert.Equal(["1023 B", "1.5 KB", "1 MB", "5120 TB"],
                new[] { 1023, 1536, 1L << 20, 5L << 50 }.Select(ByteSizeFormatter.Format));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
