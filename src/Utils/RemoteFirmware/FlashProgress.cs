/*
 * Carries records done, total records and a label for the step.
 */
namespace SelsaRa.App.Utils.RemoteFirmware;

public sealed record FlashProgress(int RecordsDone, int RecordsTotal, string Step);
