/*
 * Pairs a raw entitlement token string with the values TokenParser.ParseEntitlementToken decodes
 * from it and from its site. EntitlementTokenInfo holds the token id, the allocated IPv4 and IPv6
 * addresses and the expiry. SiteInfo describes the site, and SiteEntitlements lists what the token
 * grants there. Every value is set in a constructor and is read-only afterwards.
 */
using System;

namespace Shared.Client.Tokens
{
    public class EntitlementToken
    {
        public EntitlementToken(string rawToken, EntitlementTokenInfo tokenInfo, SiteInfo siteInfo, SiteEntitlements siteEntitlements)
        {
            Raw = rawToken;
            TokenInfo = tokenInfo;
            SiteInfo = siteInfo;
            SiteEntitlements = siteEntitlements;
        }

        public string Raw { get; }
        public EntitlementTokenInfo TokenInfo { get; }
        public SiteInfo SiteInfo { get; }
        public SiteEntitlements SiteEntitlements { get; }

        /// <summary>
        /// Leaves out Raw, so logged output shows the decoded fields but never the token string
        /// itself.
        /// </summary>
        public override string ToString()
        {
            return $"TokenInfo: {TokenInfo}, SiteInfo: {SiteInfo}, SiteEntitlements: {SiteEntitlements}";
        }
    }
    
    public struct EntitlementTokenInfo
    {
        public string TokenId { get; }
        public string AllocatedIpv4 { get; }
        public string AllocatedIpv6 { get; }
        /// <summary>
        /// Filled from DateTime.Parse of the contract's expiry string in TokenParser.
        /// </summary>
        public DateTime ExpirationTime { get; }

        public EntitlementTokenInfo(string tokenId, string allocatedIpv4, string allocatedIpv6, DateTime expires)
        {
            TokenId = tokenId;
            AllocatedIpv4 = allocatedIpv4;
            AllocatedIpv6 = allocatedIpv6;
            ExpirationTime = expires;
        }

        public override string ToString()
        {
            return $"TokenId: {TokenId}, AllocatedIpv4: {AllocatedIpv4}, AllocatedIpv6: {AllocatedIpv6}, ExpirationTime: {ExpirationTime}";
        }
    }
}
