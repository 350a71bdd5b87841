/*
 * JSON result of authorization that bundles what the client receives together: sites, ringfence
 * rules, a claims token, client settings, update URL and force flag, proxy auto-config, a
 * trusted-network check, message of the day, help URL, profile settings and DNS settings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class AuthorizationResponseContract
    {
        [JsonPropertyName("sites")]
        public List<SiteInfoContract> Sites { get; set; }

        [JsonPropertyName("ringfenceRules")]
        public List<RingfenceRuleContract> RingfenceRules { get; set; }

        [JsonPropertyName("claimsToken")]
        public string ClaimsToken { get; set; }

        [JsonPropertyName("clientSettings")]
        public ClientSettingsContract ClientSettings { get; set; }

        /// <summary>
        /// Booleans in this contract are false when their key is absent from the JSON.
        /// </summary>
        [JsonPropertyName("tamperProofing")]
        public bool TamperProofing { get; set; }

        [JsonPropertyName("clientUpdateUrl")]
        public string ClientUpdateUrl { get; set; }

        [JsonPropertyName("forceClientUpdate")]
        public bool ForceClientUpdate { get; set; }

        [JsonPropertyName("proxyAutoConfig")]
        public ProxyAutoConfigContract ProxyAutoConfig { get; set; }

        [JsonPropertyName("trustedNetworkCheck")]
        public TrustedNetworkCheckContract TrustedNetworkCheck { get; set; }

        [JsonPropertyName("messageOfTheDay")]
        public string MessageOfTheDay { get; set; }

        [JsonPropertyName("helpUrl")]
        public string HelpUrl { get; set; }

        [JsonPropertyName("profileSettings")]
        public ProfileSettingsContract ProfileSettings { get; set; }

        /// <summary>
        /// A list, so several DNS blocks, each with servers and search domains, can arrive
        /// together.
        /// </summary>
        [JsonPropertyName("dnsSettings")]
        public List<DnsSettingsContract> DnsSettings { get; set; }
    }
}
