/*
 * JSON gateway entry with a name, a host string and an integer weight, which is 0 when the key is
 * missing.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class GatewayContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("host")]
        public string Host { get; set; }

        [JsonPropertyName("weight")]
        public int Weight { get; set; }
    }
}
