using HidSharp;
using SelsaRa.App.Utils.RemoteFirmware;

namespace SelsaRa.App.Services;

/// <summary>
/// The bootloader link over USB HID: each request goes out as one 64-byte output report (report id 0),
/// each reply comes back as one input report.
/// </summary>
public sealed class RemoteHidLink : IRemoteLink
{
    private const int ReportSize = 64;

    private readonly HidStream _stream;
    private readonly byte[] _input;

    public RemoteHidLink(HidDevice device)
    {
        _stream = device.Open();
        _input = new byte[Math.Max(device.GetMaxInputReportLength(), ReportSize + 1)];
    }

    public async ValueTask SendAsync(byte[] message, CancellationToken cancellationToken)
    {
        var report = new byte[ReportSize + 1];
        message.CopyTo(report, 1);
        await _stream.WriteAsync(report, cancellationToken);
    }

    /// <summary>The reply's bytes without the report id, or null when nothing came before the timeout.</summary>
    public async ValueTask<byte[]> ReceiveAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (timeout <= TimeSpan.Zero)
        {
            return null!;
        }

        _stream.ReadTimeout = (int)Math.Ceiling(Math.Min(timeout.TotalMilliseconds, int.MaxValue));
        try
        {
            var read = await Task.Run(() => _stream.Read(_input, 0, _input.Length), cancellationToken).WaitAsync(cancellationToken);
            return read <= 1 ? null! : _input.AsSpan(1, read - 1).ToArray();
        }
        catch (TimeoutException)
        {
            return null!;
        }
    }

    public void Dispose() => _stream.Dispose();
}
