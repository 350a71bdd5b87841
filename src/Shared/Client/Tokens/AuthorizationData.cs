/*
 * Read-only bundle built in a single constructor call and exposed through getters only. It holds
 * entitlement tokens, site entitlements and ringfence rules, plus the update, proxy,
 * trusted-network, DNS and profile settings, a message, a help link and a claims token.
 */
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    public class AuthorizationData
    {
        /// <summary>
        /// Every argument is stored as given, with no null check and no copy. The lists therefore
        /// stay shared with whoever passed them, and later changes to them show through the
        /// getters. The parameters are positional and several neighbours share a type (bool,
        /// string?), so swapping two of them still compiles.
        /// </summary>
        public AuthorizationData(List<EntitlementToken> tokens, List<SiteEntitlements> siteEntitlements, List<RingfenceRuleContract> ringfenceRules,
            bool tamperProofing, string? clientUpdateUrl, bool forceClientUpdate, string? proxyAutoConfigUrl, bool proxyAutoConfigPersist,
            string? trustedNetworkCheckDnsSuffix, string? messageOfTheDay, ClaimsToken? claimsToken, ControllerDefinedClientSettings? clientSettings,
            string? helpUrl, ProfileSettingsContract? profileSettings, List<DnsSettingsContract> dnsSettings)
        {
            Tokens = tokens;
            SiteEntitlements = siteEntitlements;
            RingfenceRules = ringfenceRules;
            TamperProofing = tamperProofing;
            ClientUpdateUrl = clientUpdateUrl;
            ForceClientUpdate = forceClientUpdate;
            ProxyAutoConfigUrl = proxyAutoConfigUrl;
            ProxyAutoConfigPersist = proxyAutoConfigPersist;
            TrustedNetworkCheckDnsSuffix = trustedNetworkCheckDnsSuffix;
            MessageOfTheDay = messageOfTheDay;
            ClaimsToken = claimsToken;
            ClientSettings = clientSettings;
            HelpUrl = helpUrl;
            ProfileSettings = profileSettings;
            DnsSettings = dnsSettings;
        }

        public List<EntitlementToken> Tokens { get; }
        public List<SiteEntitlements> SiteEntitlements { get; }
        public List<RingfenceRuleContract> RingfenceRules { get; }
        public bool TamperProofing { get; }
        public string? ClientUpdateUrl { get; }
        public bool ForceClientUpdate { get; }
        public string? ProxyAutoConfigUrl { get; }
        public bool ProxyAutoConfigPersist { get; }
        public string? TrustedNetworkCheckDnsSuffix { get; }
        public string? MessageOfTheDay { get; }
        public ClaimsToken? ClaimsToken { get; }
        public ControllerDefinedClientSettings? ClientSettings { get; }
        public string? HelpUrl { get; }
        public ProfileSettingsContract? ProfileSettings { get; }
        public List<DnsSettingsContract> DnsSettings { get; }
    }
}
