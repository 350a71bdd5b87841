using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// The sites and user actions lists are not marked nullable, while app shortcuts may be null.
    /// </summary>
    public class ConnectedDataContract
    {
        [JsonPropertyName("setup")]
        public SetupContract Setup { get; set; }

        [JsonPropertyName("sites")]
        public List<SitesDataContract> Sites { get; set; }

        [JsonPropertyName("userActions")]
        public List<UserActionDataContract> UserActions { get; set; }

        [JsonPropertyName("appShortcuts")]
        public List<AppShortcutContract>? AppShortcuts { get; set; }
    }
}
