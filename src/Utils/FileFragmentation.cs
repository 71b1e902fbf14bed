namespace SelsaRa.App.Utils;

/// <summary>
/// Counts in how many pieces each file lies on the card.
/// </summary>
public static class FileFragmentation
{
    /// <summary>Files at least this big count as large.</summary>
    private const long LargeFileBytes = 8L * 1024 * 1024;

    /// <summary>
    /// The summary of the files' pieces, or null where the platform can't tell (anything but Windows).
    /// </summary>
    public static FragmentationSummary? Scan(IEnumerable<string> files)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        int checkedCount = 0, one = 0, twoToFour = 0, fiveOrMore = 0, most = 0, large = 0, largeSplit = 0, unreadable = 0;
        foreach (var file in files)
        {
            int? pieces = CountPieces(file);
            if (pieces is not int count)
            {
                unreadable++;
                continue;
            }

            checkedCount++;
            most = Math.Max(most, count);
            if (count <= 1) one++;
            else if (count <= 4) twoToFour++;
            else fiveOrMore++;
            if (new FileInfo(file).Length >= LargeFileBytes)
            {
                large++;
                if (count > 1) largeSplit++;
            }
        }

        return new FragmentationSummary(checkedCount, one, twoToFour, fiveOrMore, most, large, largeSplit, unreadable);
    }

    private const uint FsctlGetRetrievalPointers = 0x00090073;
    private const int ErrorMoreData = 234;
    private const int ErrorHandleEof = 38;

    /// <summary>
    /// The file's extent count from FSCTL_GET_RETRIEVAL_POINTERS, or null when it can't be read.
    /// </summary>
    private static int? CountPieces(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long startVcn = 0;
            int pieces = 0;
            var output = new byte[16 + 16 * 256];
            while (true)
            {
                bool ok = DeviceIoControl(stream.SafeFileHandle, FsctlGetRetrievalPointers, ref startVcn, 8, output, output.Length, out _, IntPtr.Zero);
                int error = ok ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                // An empty (resident) file has no extents: one piece.
                if (error == ErrorHandleEof)
                    return 1;
                if (!ok && error != ErrorMoreData)
                    return null;
                int extents = BitConverter.ToInt32(output, 0);
                pieces += extents;
                if (ok || extents == 0)
                    return Math.Max(1, pieces);
                // The next call starts after the last extent returned.
                startVcn = BitConverter.ToInt64(output, 16 + 16 * (extents - 1));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle device, uint code, ref long startingVcn, int inSize, byte[] output, int outSize, out int returned, IntPtr overlapped);
}
