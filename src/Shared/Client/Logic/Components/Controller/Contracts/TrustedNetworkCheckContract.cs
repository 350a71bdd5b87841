/*
 * JSON payload with a single DNS suffix, bound to the key 'dnsSuffix'.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class TrustedNetworkCheckContract
    {
        [JsonPropertyName("dnsSuffix")]
        public string DnsSuffix { get; set; }
    }
}
