/*
 * JSON header fields read from the "alg" and "zip" keys, the latter into the Zip type.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class JwtHeaderContract
    {
        [JsonPropertyName("alg")]
        public string Alg { get; set; }

        [JsonPropertyName("zip")]
        public Zip Zip { get; set; }
    }
}
