/*
 * Converts a site configuration from the controller into the VPN deployment model, copying each
 * site and splitting each gateway address into host and port. It also builds the status map for
 * one site that is reported back for a gateway.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Vpn
{
    public static class SiteConfigToDeploy
    {
        private const int DefaultGatewayPort = 443;

        public static VpnDeployment ConvertToVpnDeployment(SiteConfig siteConfig)
        {
            return new VpnDeployment
            {
                Sites = siteConfig.Sites.Select(site => new VpnSite
                {
                    Name = site.Name,
                    Ip4 = site.AllocatedIpv4,
                    Ip6 = site.AllocatedIpv6,
                    Routes = site.Routes,
                    ExcludedRoutes = site.ExcludedRoutes,
                    SpaConfigWithMode = site.SpaConfigWithMode,
                    EntitlementBasedRouting = site.EntitlementBasedRouting,
                    Gateways = site.Gateways.Select(gateway =>
                    {
                        // Splits at colons: "host:8443" gives Hostname "host" and Port 8443, while
                        // "host" alone gets the default port 443.
                        var address = gateway.Address.Split(':');
                        return new VpnGateway
                        {
                            Id = gateway.Id,
                            Hostname = address[0],
                            Port = address.Length > 1 ? int.Parse(address[1]) : DefaultGatewayPort,
                            Protocol = gateway.Protocol,
                            Weight = gateway.Weight,
                        };
                    }).ToList(),
                }).ToList(),
                ProxyAutoConfigUrl = siteConfig.ProxyAutoConfigUrl,
                ProxyAutoConfigUrlPersist = siteConfig.ProxyAutoConfigPersist,
            };
        }

        /// <summary>
        /// Returns a dictionary with a single entry, keyed by the site name.
        /// </summary>
        public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
        {
            return new Dictionary<string, SiteStatus>
            {
                [site] = new SiteStatus
                {
                    GatewayId = gatewayId,
                    Host = gatewayHost,
                    Ip = gatewayIp,
                    Status = status == VpnSiteStatus.Down ? "disconnected" : status.ToString().ToLower(),
                    VpnErrorCode = vpnErrorCode,
                },
            };
        }
    }
}
