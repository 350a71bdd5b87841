/*
 * JSON entitlement claims: token id from "jti", an allocated IP pair, expiry from "exp" kept as a
 * string, and the list of entitlements.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class EntitlementTokenContract
    {
        [JsonPropertyName("jti")]
        public string TokenId { get; set; }

        [JsonPropertyName("allocatedIp")]
        public AllocatedIpContract AllocatedIp { get; set; }

        [JsonPropertyName("exp")]
        public string Expires { get; set; }

        [JsonPropertyName("entitlements")]
        public List<EntitlementContract> Entitlements { get; set; }
    }
}
