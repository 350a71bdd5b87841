/*
 * JSON payload carried in a profile link and filled by UrlFormatter after it decodes the link
 * path. That method rejects the payload unless CaFingerprint is 64 hex characters and
 * IdentityProviderName is set.
 */
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Url
{
    public class UrlConfigContract
    {
        [JsonPropertyName("profileName")]
        public string? ProfileName { get; set; }

        [JsonPropertyName("spaMode")]
        public string? SpaMode { get; set; }

        [JsonPropertyName("spaName")]
        public string? SpaName { get; set; }

        [JsonPropertyName("spaKey")]
        public string? SpaKey { get; set; }

        [JsonPropertyName("caFingerprint")]
        public string CaFingerprint { get; set; }

        [JsonPropertyName("nextCaFingerprint")]
        public string? NextCaFingerprint { get; set; }

        [JsonPropertyName("identityProviderName")]
        public string IdentityProviderName { get; set; }

        /// <summary>
        /// Null when SpaKey is null or empty; SpaName may still be null in the result. This
        /// property is not serialized.
        /// </summary>
        [JsonIgnore]
        public SpaConfig? Spa => string.IsNullOrEmpty(SpaKey) ? null : new SpaConfig { Name = SpaName, Key = SpaKey };
    }
}
