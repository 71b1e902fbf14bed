using System.Collections.Generic;

namespace SelsaRa.App.Models;

/// <summary>
/// A sound pack with its purchase details, download count and files.
/// </summary>
public sealed record SoundPack(
        string DlcId,
        string PurchaseDate,
        string InvoiceNumber,
        int DownloadCount,
        IReadOnlyList<string> Files)
{
}
