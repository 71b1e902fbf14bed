using System;
using System.Diagnostics;
using System.IO;

namespace SelsaRa.App.Diagnostics;

internal static class PerfLog {
    /// <summary>
    /// Timing log for operations where a slow environment is suspected, Debug
    /// builds only. Kept independent of ErrorLog's switch on purpose.
    /// </summary>
    [Conditional("DEBUG")]
    public static void Write(string message) {
        try {
            File.AppendAllText(Path.Combine(SelsaRa.App.Utils.AppDataPaths.GetAppDataDirectory(),
                "perf.log"), $"{DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}");
        } catch { }
    }
}
