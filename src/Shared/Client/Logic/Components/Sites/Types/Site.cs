/*
 * Immutable description of one site as read from JSON: its names, allocated IPv4 and IPv6
 * addresses, gateways, routing lists and SPA settings. JsonPropertyName maps each property to its
 * JSON key, and the properties are getter-only, so values are set only through the constructor,
 * which assigns all nine.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types
{
    public class Site
    {
        /// <summary>
        /// SitesLogic.GetSites uses this name as the lookup key into the site statuses and the
        /// gateway logics.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; }

        [JsonPropertyName("short-name")]
        public string ShortName { get; }

        [JsonPropertyName("ip4")]
        public string AllocatedIpv4 { get; }

        [JsonPropertyName("ip6")]
        public string AllocatedIpv6 { get; }

        [JsonPropertyName("gateways")]
        public List<Gateway.Types.Gateway> Gateways { get; }

        [JsonPropertyName("entitlement-based-routing")]
        public bool EntitlementBasedRouting { get; }

        [JsonPropertyName("routes")]
        public List<string> Routes { get; }

        [JsonPropertyName("excluded-routes")]
        public List<string> ExcludedRoutes { get; }

        [JsonPropertyName("spa")]
        public SpaConfigWithMode SpaConfigWithMode { get; }

        public Site(string name, string shortName, string allocatedIpv4, string allocatedIpv6, List<Gateway.Types.Gateway> gateways, bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
        {
            Name = name;
            ShortName = shortName;
            AllocatedIpv4 = allocatedIpv4;
            AllocatedIpv6 = allocatedIpv6;
            Gateways = gateways;
            EntitlementBasedRouting = entitlementBasedRouting;
            Routes = routes;
            ExcludedRoutes = excludedRoutes;
            SpaConfigWithMode = spaConfigWithMode;
        }
    }
}
