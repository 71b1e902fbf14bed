using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelsaRa.App.Models
{
    /// <summary>
    /// Represents the storage information for sound packs.
    /// </summary>
    internal sealed class SoundPackStorageInfo
    {
        /// <summary>
        /// Gets or sets the list of sound packs.
        /// </summary>
        [JsonPropertyName("soundpacks_collection")]
        public List<SoundPackInfo> SoundPacks { get; set; }
    }

    /// <summary>
    /// Represents information about a sound pack.
    /// </summary>
    internal sealed class SoundPackInfo
    {
        /// <summary>
        /// Gets or sets the invoice number.
        /// </summary>
        [JsonPropertyName("invoice_number")]
        public string InvoiceNumber { get; set; }

        /// <summary>
        /// Gets or sets the purchase date.
        /// </summary>
        [JsonPropertyName("purchase_date")]
        public string PurchaseDate { get; set; }

        /// <summary>
        /// Gets or sets the DLC identifier.
        /// </summary>
        [JsonPropertyName("dlc_id")]
        public string DlcId { get; set; }

        /// <summary>
        /// Gets or sets the list of files associated with the sound pack.
        /// </summary>
        [JsonPropertyName("file_list")]
        public string FileList { get; set; }

        /// <summary>
        /// Gets or sets the number of times the sound pack has been downloaded.
        /// </summary>
        [JsonPropertyName("download_count")]
        public int DownloadCount { get; set; }
    }
}
