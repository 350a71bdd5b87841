using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class StoredSettingsContract
    {
        /// <summary>
        /// Carries the blob from OnSendStoredSettings unchanged.
        /// </summary>
        [JsonPropertyName("secureStorage")]
        public string SecureStorage { get; set; }
    }
}
