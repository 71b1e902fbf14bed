using System.Text.Json.Serialization;

namespace SelsaRa.App.Models
{
    /// <summary>
    /// Represents an API response envelope.
    /// </summary>
    internal sealed class ApiResponse<T>
    {
        /// <summary>
        /// Gets or sets the resource type.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the response data.
        /// </summary>
        [JsonPropertyName("data")]
        public T Data { get; set; }

        /// <summary>
        /// Gets or sets the error details.
        /// </summary>
        [JsonPropertyName("errors")]
        public ApiError Errors { get; set; }
    }

    /// <summary>
    /// Represents error details in an API response.
    /// </summary>
    internal sealed class ApiError
    {
        /// <summary>
        /// Gets or sets the error detail message.
        /// </summary>
        [JsonPropertyName("detail")]
        public string Detail { get; set; }
    }
}
