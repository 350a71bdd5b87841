/*
 * Read-only description of one site as decoded by TokenParser.ParseEntitlementToken. It holds the
 * site's names, id, token and API versions, included and excluded routes, gateways, a key name and
 * key value, and a flag for entitlement-based routing. The constructor sets every property once.
 * The lists, however, are the list objects passed in, not copies, so later changes to them show
 * through.
 */
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Client.Tokens
{
    public struct SiteInfo
    {
        public string Name { get; }
        public string ShortName { get; }
        public string Description { get; }
        public string Id { get; }
        public int TokenVersion { get; }
        public int ApiVersion { get; }
        public List<string> Routes { get; }
        public List<string> ExcludedRoutes { get; }
        public List<GatewayInfo> Gateways { get; }
        public string SpaKeyName { get; }
        public string SpaKey { get; }
        public bool EntitlementBasedRouting { get; }

        public SiteInfo(string name, string shortName, string description, string id, int tokenVersion, int apiVersion, List<string> routes, List<string> excludedRoutes, List<GatewayInfo> gateways, string spaKeyName, string spaKey, bool entitlementBasedRouting) 
        { 
            Name = name;
            ShortName = shortName;
            Description = description;
            Id = id;
            TokenVersion = tokenVersion;
            ApiVersion = apiVersion;
            Routes = routes;
            ExcludedRoutes = excludedRoutes;
            Gateways = gateways;
            SpaKeyName = spaKeyName;
            SpaKey = spaKey;
            EntitlementBasedRouting = entitlementBasedRouting;
        }

        public override string ToString()
        {
            // Leaves out the description, gateways, SpaKeyName and SpaKey, so the key value never
            // reaches this log text.
            return $"Name: {Name}, Id: {Id}, TokenVersion: {TokenVersion}, ApiVersion: {ApiVersion}, Routes: {Routes.ToArrayString()}, ExcludedRoutes: {ExcludedRoutes.ToArrayString()}, EntitlementBasedRouting: {EntitlementBasedRouting}";
        }
    }
}
