/*
 * Builds a Site from an entitlement token's site and token info plus the given SPA configuration.
 * Missing route and excluded-route lists become empty collections. Each gateway entry becomes a
 * Gateway whose protocol is the enum name in lower case.
 */
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

public static class SiteParser
{
    public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
    {
        var name = entitlementToken.SiteInfo.Name;
        var shortName = entitlementToken.SiteInfo.ShortName;
        var routes = entitlementToken.SiteInfo.Routes ?? [];
        var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? [];
        var allocatedAddresses = entitlementToken.TokenInfo.AllocatedIpv4;
        var allocatedAddressesIpv6 = entitlementToken.TokenInfo.AllocatedIpv6;
        // Unlike the route lists, the gateway list has no null fallback, so the token must carry
        // one.
        var gateways = entitlementToken.SiteInfo.Gateways.Select(gatewayInfo => new Components.Gateway.Types.Gateway(gatewayInfo.Name, gatewayInfo.Host, gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight)).ToList();
        return new Site(name, shortName, allocatedAddresses, allocatedAddressesIpv6, gateways, entitlementToken.SiteInfo.EntitlementBasedRouting, routes, excludedRoutes, spaConfigWithMode);
    }
}
