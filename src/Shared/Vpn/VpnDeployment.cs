/*
 * VPN deployment description serialized to JSON with fixed property names: sites, DNS servers,
 * search domains and the proxy auto-config URL with its persist flag.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Vpn
{
    public class VpnDeployment
    {
        [JsonPropertyName("Sites")]
        public List<VpnSite> Sites { get; set; } = new();

        [JsonPropertyName("DnsServers")]
        public List<string>? DnsServers { get; set; }

        [JsonPropertyName("SearchDomains")]
        public List<string>? SearchDomains { get; set; }

        [JsonPropertyName("ProxyAutoConfigUrl")]
        public string? ProxyAutoConfigUrl { get; set; }

        [JsonPropertyName("ProxyAutoConfigUrlPersist")]
        public bool ProxyAutoConfigUrlPersist { get; set; }

        public override bool Equals(object? obj)
        {
            // Two deployments are equal when their JSON forms match, so any change in a nested
            // site or gateway, or in list order, makes them unequal.
            return obj is VpnDeployment other && this.ToJson() == other.ToJson();
        }

        public override int GetHashCode()
        {
            // Hashes the same JSON text that Equals compares, so equal deployments always hash
            // alike.
            return this.ToJson().GetHashCode();
        }
    }
}
