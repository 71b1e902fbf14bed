namespace SelsaRa.App.Utils.RemoteFirmware;

/// <summary>How an update ended, how far it got and what the remote reported as its checksum.</summary>
public sealed record FlashResult(
    bool Succeeded, FlashStage Stage, string Message, int RecordsSent = 0, ushort? RemoteCrc = null);
