/*
 * JSON routing settings: included and excluded route strings plus a flag for entitlement-based
 * routing, false when the key is missing.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class RoutingContract
    {
        [JsonPropertyName("routes")]
        public List<string> Routes { get; set; }

        [JsonPropertyName("excludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }

        [JsonPropertyName("entitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }
    }
}
