/*
 * Full site configuration for the VPN side: the site list, the client certificate in P12 form, the
 * CA certificate and optional proxy auto-config settings. SiteStatusProvider builds it from
 * entitlement tokens and certificates, and sets the init-only proxy fields in an object
 * initializer.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Sites.Types
{
    public class SiteConfig
    {
        [JsonPropertyName("sites")]
        public List<Site> Sites { get; }

        [JsonPropertyName("p12")]
        public string ClientCertificateP12 { get; }

        [JsonPropertyName("ca")]
        public string CaCert { get; }

        [JsonPropertyName("proxy-auto-config-url")]
        public string? ProxyAutoConfigUrl { get; init; }

        [JsonPropertyName("proxy-auto-config-persist")]
        public bool ProxyAutoConfigPersist { get; init; }

        public SiteConfig(List<Site> sites, string clientCertificateP12, string caCert)
        {
            Sites = sites;
            ClientCertificateP12 = clientCertificateP12;
            CaCert = caCert;
        }

        public override string ToString()
        {
            // Used for logging: the count followed by the site names serialized as JSON, without
            // certificates.
            return $"Sites: {Sites.Count}, {Sites.ConvertAll(site => site.Name).ToJson()}";
        }
    }
}
