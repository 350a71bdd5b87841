/*
 * JSON description of a site: names, description, id, token and API versions, routing, gateways,
 * VPN protocol, a key name and key, and an entitlement token string.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class SiteInfoContract
    {
        /// <summary>
        /// The JSON "name" and "id" keys land in SiteName and SiteId, not in properties called Name
        /// and Id.
        /// </summary>
        [JsonPropertyName("name")]
        public string SiteName { get; set; }

        [JsonPropertyName("shortName")]
        public string ShortName { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("id")]
        public string SiteId { get; set; }

        /// <summary>
        /// Version numbers are ints and read as 0 when absent.
        /// </summary>
        [JsonPropertyName("tokenVersion")]
        public int TokenVersion { get; set; }

        [JsonPropertyName("apiVersion")]
        public int ApiVersion { get; set; }

        [JsonPropertyName("routing")]
        public RoutingContract Routing { get; set; }

        [JsonPropertyName("gateways")]
        public List<GatewayContract> Gateways { get; set; }

        [JsonPropertyName("vpnProtocol")]
        public string VpnProtocol { get; set; }

        [JsonPropertyName("spaKeyName")]
        public string SpaKeyName { get; set; }

        [JsonPropertyName("spaKey")]
        public string SpaKey { get; set; }

        [JsonPropertyName("entitlementToken")]
        public string EntitlementToken { get; set; }
    }
}
