/*
 * JSON claims mapped from the short keys "jti", "dn" and "exp" onto readable property names;
 * expiry is kept as a string.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class ClaimsTokenContract
    {
        [JsonPropertyName("jti")]
        public string TokenId { get; set; }

        [JsonPropertyName("dn")]
        public string DistinguishedName { get; set; }

        [JsonPropertyName("exp")]
        public string Expires { get; set; }
    }
}
