namespace SelsaRa.App.Utils.RemoteFirmware;

/// <summary>
/// Drives a remote through the update exchange: checking who it is, erasing it, writing the
/// new program and checking what it stored before telling it to start. The traffic goes
/// through <see cref="IRemoteLink"/>; how that is turned into USB reports is the link's business.
/// </summary>
public sealed class BootloaderSession
{
    private readonly IRemoteLink link;

    /// <summary>How long the remote gets to acknowledge each block.</summary>
    public TimeSpan RecordReplyTimeout { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>How many times to send a block before treating the remote as lost.</summary>
    public int RecordAttempts { get; init; } = 3;

    /// <summary>Erasing the remote takes a while; give it time before reading silence as a fault.</summary>
    public TimeSpan EraseReplyTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long the remote gets to report the checksum of what it stored.</summary>
    public TimeSpan CrcReplyTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Who's at the other end is a quick question with a quick answer.</summary>
    public TimeSpan VersionReplyTimeout { get; init; } = TimeSpan.FromSeconds(3);

    public BootloaderSession(IRemoteLink link)
    {
        this.link = link;
    }

    /// <summary>
    /// Asks the remote who it is: which model, and which firmware release. Null when it didn't
    /// answer in time.
    /// </summary>
    public async Task<(int Model, int Release)?> ReadVersionAsync(CancellationToken cancellationToken)
    {
        byte[]? reply = await ExchangeAsync(BootloaderProtocol.VersionRequest(),
            BootloaderCommand.Version, VersionReplyTimeout, 2, cancellationToken);
        // A reply shorter than two bytes is treated like no reply.
        if (reply is null || reply.Length < 2) return null;
        return (reply[0], reply[1]);
    }

    /// <summary>
    /// Erases the remote, writes the program and verifies what it stored against the image's
    /// own checksum before telling it to start.
    ///
    /// Erasing is deliberately *not* retried on silence: if the remote acted on the first request
    /// and the answer was merely lost, sending it again would erase it a second time.
    /// Once erasing has started, cancellation is no longer honoured.
    /// </summary>
    public async Task<FlashResult> FlashAsync(
        RemoteProgramImage image, IProgress<FlashProgress>? progress, CancellationToken cancellationToken)
    {
        int total = image.Records.Count;
        progress?.Report(new FlashProgress(0, total, "Checking the remote…"));
        (int Model, int Release)? before = await ReadVersionAsync(cancellationToken);
        // Failing here is the only point where nothing on the remote has changed yet.
        if (before is null)
            return new FlashResult(false, FlashStage.BeforeErase,
                "The remote didn't answer. Nothing was changed. " +
                "Check that it shows the firmware upgrade screen and that the USB cable is connected.");

        // Last chance to cancel; every later step passes CancellationToken.None.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new FlashProgress(0, total, "Erasing the remote…"));
        byte[]? erased = await ExchangeAsync(BootloaderProtocol.EraseRequest(),
            BootloaderCommand.Erase, EraseReplyTimeout, attempts: 1, CancellationToken.None);
        if (erased is null)
            return new FlashResult(false, FlashStage.Writing,
                "The remote didn't confirm the erase. Run the update again; if it keeps failing, " +
                "restart the remote in firmware upgrade mode.");

        int sent = 0;
        foreach (HexRecord record in image.Records)
        {
            byte[]? written = await ExchangeAsync(BootloaderProtocol.ProgramRequest(record),
                BootloaderCommand.Program, RecordReplyTimeout, RecordAttempts, CancellationToken.None);
            if (written is null)
                return new FlashResult(false, FlashStage.Writing,
                    $"The remote stopped answering after {sent:N0} of {total:N0} records. " +
                    "Its bootloader is intact: reconnect it in firmware upgrade mode and run the update again.",
                    RecordsSent: sent);

            sent++;
            // Progress is reported every 50 records and once at the end, so a 120-record image
            // reports at 50, 100 and 120.
            if (sent % 50 == 0 || sent == total)
                progress?.Report(new FlashProgress(sent, total, "Writing the new firmware…"));
        }

        progress?.Report(new FlashProgress(total, total, "Checking what was written…"));
        byte[]? readBack = await ExchangeAsync(
            BootloaderProtocol.ReadCrcRequest(image.StartAddress, image.Length),
            BootloaderCommand.ReadCrc, CrcReplyTimeout, attempts: 2, CancellationToken.None);
        if (readBack is null || readBack.Length < 2)
            return new FlashResult(false, FlashStage.Writing,
                "The remote didn't report a check value for what it wrote, so the update was not " +
                "finished. Run the update again.", sent);

        // The checksum comes back low byte first: a reply of 0x34, 0x12 reads as 0x1234.
        ushort remoteCrc = (ushort)(readBack[1] << 8 | readBack[0]);
        if (remoteCrc != image.Crc)
            return new FlashResult(false, FlashStage.Writing,
                $"What the remote stored doesn't match the file (the remote reported 0x{remoteCrc:X4}, " +
                $"the file works out to 0x{image.Crc:X4}). The new firmware was NOT started. " +
                "Run the update again.", sent, remoteCrc);

        // The start command is only sent after the stored checksum matched; no reply is awaited
        // because the remote leaves the bootloader.
        await link.SendAsync(BootloaderProtocol.JumpToProgramRequest(), CancellationToken.None);
        progress?.Report(new FlashProgress(total, total, "Done"));
        return new FlashResult(true, FlashStage.Done,
            "The new firmware was written and checked, and the remote is starting it.", sent, remoteCrc);
    }

    /// <summary>
    /// Sends a request and waits for the answer to that command, retrying a bounded number of
    /// times. Returns the answer's payload, or <see langword="null"/> when the remote never
    /// responds sensibly.
    ///
    /// Reports that can't be decoded or answer another command are skipped rather than treated
    /// as the answer; the host keeps listening until its own deadline.
    /// </summary>
    private async Task<byte[]?> ExchangeAsync(
        byte[] request, BootloaderCommand reply, TimeSpan timeout, int attempts, CancellationToken cancellationToken)
    {
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            await link.SendAsync(request, cancellationToken);

            // The deadline is per attempt, so the worst wait is attempts times timeout, e.g. 3 × 3
            // s for a block.
            DateTime deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                // The remaining time shrinks with every skipped report, so stray traffic can't
                // extend the wait.
                byte[]? incoming = await link.ReceiveAsync(deadline - DateTime.UtcNow, cancellationToken);
                // Null means the link saw nothing before the deadline; the attempt ends and the
                // request is sent again.
                if (incoming == null) break;
                if (!BootloaderProtocol.TryDecode(incoming, out BootloaderCommand command, out byte[] data))
                    continue;
                // Only a reply to the expected command counts; replies to other commands are
                // dropped.
                if (command == reply) return data;
            }
        }
        return null;
    }
}
