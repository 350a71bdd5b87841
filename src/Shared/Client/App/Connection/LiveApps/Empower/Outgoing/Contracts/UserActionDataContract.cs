using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Per-action payload built by ConnectedView.CreateContract. The fields from ProviderName
    /// onward are filled only for particular action types and otherwise keep their defaults.
    /// </summary>
    public class UserActionDataContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("source")]
        public string? Source { get; set; }

        [JsonPropertyName("errorMessage")]
        public string? ErrorMessage { get; set; }

        [JsonPropertyName("processing")]
        public bool Processing { get; set; }

        [JsonPropertyName("dismissable")]
        public bool Dismissable { get; set; }

        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("initializing")]
        public bool Initializing { get; set; }

        /// <summary>
        /// Mirrors ShowFullscreen. CreateContract clears that flag after copying it, so only the
        /// first contract built afterwards carries true.
        /// </summary>
        [JsonPropertyName("show")]
        public bool Show { get; set; }

        [JsonPropertyName("notSupported")]
        public bool NotSupported { get; set; }

        [JsonPropertyName("groupIds")]
        public List<string> GroupIds { get; set; }

        [JsonPropertyName("providerName")]
        public string? ProviderName { get; set; }

        [JsonPropertyName("barcode")]
        public string? Barcode { get; set; }

        [JsonPropertyName("secret")]
        public string? Secret { get; set; }

        [JsonPropertyName("otpUrl")]
        public string? OtpUrl { get; set; }

        /// <summary>
        /// Defaults to "Masked" when the OTP action gives none. Stays null for FIDO2 and push OTP.
        /// </summary>
        [JsonPropertyName("inputType")]
        public string? InputType { get; set; }

        [JsonPropertyName("isDownloading")]
        public bool IsDownloading { get; set; }

        [JsonPropertyName("isInformed")]
        public bool IsInformed { get; set; }

        [JsonPropertyName("updateLink")]
        public string? UpdateLink { get; set; }

        [JsonPropertyName("isUpgradableGnomeSoftware")]
        public bool IsUpgradableGnomeSoftware { get; set; }

        /// <summary>
        /// Whole days until password expiry as an invariant-culture string, never negative. Stays
        /// null when the timestamp cannot be parsed.
        /// </summary>
        [JsonPropertyName("expirationDays")]
        public string? ExpirationDays { get; set; }
    }
}
