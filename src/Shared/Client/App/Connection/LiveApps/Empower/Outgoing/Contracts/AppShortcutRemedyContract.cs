/*
 * JSON shape of one remedy attached to an app shortcut: its name, type, active flag and group id.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class AppShortcutRemedyContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("active")]
        public bool Active { get; set; }

        [JsonPropertyName("groupId")]
        public string GroupId { get; set; }
    }
}
