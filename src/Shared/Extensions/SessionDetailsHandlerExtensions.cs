/*
 * Turns a session's site entitlements into flat entitlement contracts for connected sites only,
 * each tagged with its site name. Sites and the entitlements within them come out in sorted order.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Session;

namespace Shared.Extensions;

public static class SessionDetailsHandlerExtensions
{
    public static List<EntitlementDataContract> GetEntitlementsContracts(this SessionDetailsHandler sessionDetailsHandler)
    {
        var siteEntitlements = sessionDetailsHandler.SiteEntitlements;

        var entitlements = new List<EntitlementDataContract>();

        if (siteEntitlements == null) return entitlements;

        // The copy lets the sort below leave the handler's own collection order untouched.
        siteEntitlements = siteEntitlements.ToList();
        siteEntitlements.Sort();

        // A site counts only when Sites holds an entry with the same name that is Connected; sites
        // with no entry are skipped.
        foreach (var siteEntitlement in siteEntitlements.Where(entitlementsOfSite => sessionDetailsHandler.Sites.Find(site => site.Name == entitlementsOfSite.Name)?.Connected ?? false))
        {
            // This sorts each site's Entitlements list in place, so the handler's entitlement
            // objects are reordered too.
            siteEntitlement.Entitlements.Sort();
            
            entitlements.AddRange(siteEntitlement.Entitlements.ToList().Select(entitlement => new EntitlementDataContract
            {
                Name = entitlement.Name,
                Site = siteEntitlement.Name,
                PrimarySite = entitlement.PrimarySite,
                Actions = entitlement.Actions.Select(action => new EntitlementActionDataContract
                {
                    Action = action.Action,
                    Hosts = action.Hosts,
                    Ports = action.Ports,
                    Subtype = action.Subtype,
                    Types = action.Types
                }).ToList(),
                Conditions = entitlement.Conditions,
            }));
        }

        return entitlements;
    }
}
