/*
 * JSON action within an entitlement: an action string and subtype, plus lists of hosts, ports and
 * types; ports are strings, not numbers, and are not parsed here.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class EntitlementActionContract
    {
        [JsonPropertyName("action")]
        public string Action { get; set; }

        [JsonPropertyName("subtype")]
        public string Subtype { get; set; }

        [JsonPropertyName("hosts")]
        public List<string> Hosts { get; set; }

        [JsonPropertyName("ports")]
        public List<string> Ports { get; set; }

        [JsonPropertyName("types")]
        public List<string> Types { get; set; }
    }
}
