/*
 * A JSON wrapper whose "plain" object carries device claims as untyped name/value pairs.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts
{
    public class DeviceClaimsTokenContract
    {
        [JsonPropertyName("plain")]
        public Dictionary<string, object> Plain { get; set; }
    }
}
