using System.Text.Json.Serialization;

namespace SelsaRa.App.Models
{
    /// <summary>
    /// Represents account information.
    /// </summary>
    internal sealed class AccountInfo
    {
        /// <summary>
        /// Gets or sets the API key.
        /// </summary>
        [JsonPropertyName("api_key")]
        public string ApiKey { get; set; }
    }
}
