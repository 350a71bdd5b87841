/*
 * JSON entry giving a claim name, a command string and a string-to-string parameter map; the claim
 * name comes from the "name" key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class OnDemandClaimContract
    {
        [JsonPropertyName("name")]
        public string ClaimName { get; set; }

        [JsonPropertyName("command")]
        public string Command { get; set; }

        [JsonPropertyName("parameters")]
        public Dictionary<string, string> Parameters { get; set; }
    }
}
