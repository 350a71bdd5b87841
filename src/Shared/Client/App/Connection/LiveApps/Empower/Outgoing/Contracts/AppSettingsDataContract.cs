/*
 * Settings snapshot serialized as JSON, with each property's wire name fixed by JsonPropertyName.
 * Renaming a C# property therefore leaves the JSON unchanged. It carries the login toggles, the
 * client type as text, the profile list and the selected profile id.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class AppSettingsDataContract
    {
        [JsonPropertyName("autoStart")]
        public bool AutoStart { get; set; }

        [JsonPropertyName("autoSaml")]
        public bool AutoSaml { get; set; }

        [JsonPropertyName("keepCredentials")]
        public bool KeepCredentials { get; set; }

        [JsonPropertyName("pinCaching")]
        public bool PinCaching { get; set; }

        /// <summary>
        /// CreateAppModel fills this with the ToString text of the settings' client type, not with
        /// a numeric value.
        /// </summary>
        [JsonPropertyName("clientType")]
        public string ClientType { get; set; }

        [JsonPropertyName("isMultiUser")]
        public bool IsMultiUser { get; set; }

        [JsonPropertyName("profiles")]
        public List<ProfileMetaDataContract> Profiles { get; set; }

        /// <summary>
        /// Holds the ExtractedId of the setup's selected profile, or null when no profile is
        /// selected.
        /// </summary>
        [JsonPropertyName("selectedProfile")]
        public string SelectedProfile { get; set; }
    }
}
