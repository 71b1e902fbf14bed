// Stand-in for the TX2000 remote over USB HID, sitting in its bootloader (vendor/product id 0x04D8/0x003C):
// a HidSharp device list, device and stream that answer the bootloader protocol in 64-byte reports (report id 0).
// The remote keeps the records it is sent and reports the CRC of what it stored, computed like RemoteProgramImage.
using System.Collections.Concurrent;
using HidSharp;
using SelsaRa.App.Services;
using SelsaRa.App.Utils.RemoteFirmware;

namespace RemoteStandIn;

/// <summary>Normal answers everything; Silent answers nothing; WrongCrc reports a CRC that doesn't match.</summary>
public enum StandInMode { Normal, Silent, WrongCrc }

public sealed class StandInDeviceList(params HidDevice[] devices) : DeviceList
{
    public override IEnumerable<Device> GetAllDevices() => devices;

    public override bool AreDriversBeingInstalled => false;
}

public sealed class StandInRemote(StandInMode mode = StandInMode.Normal) : HidDevice
{
    /// <summary>The Program records received since the last Erase, in order.</summary>
    public List<HexRecord> Stored { get; } = [];

    public StandInMode Mode { get; set; } = mode;

    public bool Started { get; private set; }

    public override int VendorID => RemoteBootloaderDevice.VendorId;
    public override int ProductID => RemoteBootloaderDevice.ProductId;
    public override int ReleaseNumberBcd => 0x0100;
    public override string DevicePath => "stand-in://tx2000-bootloader";
    public override string GetFileSystemName() => DevicePath;
    public override string GetFriendlyName() => "TX2000 bootloader (stand-in)";
    public override int GetMaxInputReportLength() => BootloaderProtocol.ReportSize + 1;
    public override int GetMaxOutputReportLength() => BootloaderProtocol.ReportSize + 1;
    public override int GetMaxFeatureReportLength() => 0;

    protected override DeviceStream OpenDeviceAndRestrictAccess(OpenConfiguration openConfig) => OpenDeviceDirectly(openConfig);
    protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new ReportStream(this);

    /// <summary>The reply to one request, or null when there is none.</summary>
    private byte[]? Answer(BootloaderCommand command, byte[] data)
    {
        lock (Stored)
        {
            switch (command)
            {
                case BootloaderCommand.Version:
                    return [0, 1];
                case BootloaderCommand.Erase:
                    Stored.Clear();
                    Started = false;
                    return [];
                case BootloaderCommand.Program:
                    Stored.Add(new HexRecord(data));
                    return [];
                case BootloaderCommand.ReadCrc:
                    var crc = (ushort)(RemoteProgramImage.FromRecords(Stored).Crc ^ (Mode == StandInMode.WrongCrc ? 0x5A5A : 0));
                    return [(byte)crc, (byte)(crc >> 8)];
                case BootloaderCommand.JumpToProgram:
                    Started = true;
                    return null;
                default:
                    return null;
            }
        }
    }

    private sealed class ReportStream(StandInRemote remote) : HidStream(remote)
    {
        private readonly BlockingCollection<byte[]> _replies = new();

        public override int ReadTimeout { get; set; } = Timeout.Infinite;
        public override int WriteTimeout { get; set; } = Timeout.Infinite;

        public override void Write(byte[] buffer, int offset, int count)
        {
            // buffer[offset] is the report id; the request follows it.
            if (remote.Mode == StandInMode.Silent
                || !BootloaderProtocol.TryDecode(buffer.AsSpan(offset + 1, count - 1), out var command, out var data)
                || remote.Answer(command, data) is not { } reply)
            {
                return;
            }

            var report = new byte[BootloaderProtocol.ReportSize + 1];
            BootloaderProtocol.Encode(command, reply).CopyTo(report, 1);
            _replies.Add(report);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!_replies.TryTake(out var report, ReadTimeout))
            {
                throw new TimeoutException("The stand-in remote sent nothing.");
            }

            report.AsSpan(0, Math.Min(count, report.Length)).CopyTo(buffer.AsSpan(offset));
            return Math.Min(count, report.Length);
        }

        public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
