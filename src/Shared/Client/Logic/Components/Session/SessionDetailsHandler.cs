/*
 * Holds the client's current session state (session details, site list, site entitlements and web
 * status) and updates it from VPN status, login, entitlement, suspension and site-list inputs.
 * Most input methods change the held objects and then raise OnSessionDetailsUpdated,
 * OnWebStatusUpdated or both, so subscribers read the new values through the properties. A
 * site-list or entitlement change can also raise OnSitesUnreachableUpdated with fallback and
 * unreachable site names. Entitlement DNS falls back to the identity-provider DNS stored by
 * OnNewClaimsToken, so that value is only available after a claims token has been handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Session;

public class SessionDetailsHandler
{
    public SessionDetailsContract SessionDetails { get; private set; } = new();
    public List<Site> Sites { get; private set; } = new();
    public List<SiteEntitlements> SiteEntitlements { get; private set; } = new();
    public WebStatusContract WebStatus { get; private set; } = new();

    public delegate void SessionDetailsUpdated();

    public event SessionDetailsUpdated? OnSessionDetailsUpdated;

    public delegate void SitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites);

    public event SitesUnreachableUpdated? OnSitesUnreachableUpdated;

    public event Action? OnWebStatusUpdated;
    
    public void OnNewVpnStatus(bool connected, string? ipv4, string? ipv6)
    {
        SessionDetails.Connected = connected;
        SessionDetails.Ip4 = ipv4;
        SessionDetails.Ip6 = ipv6;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnNewClaimsToken(AuthenticationData? authenticationData)
    {
        // A null authenticationData clears the username, distinguished name and identity-provider
        // DNS values and marks the web status as logged out.
        SessionDetails.Username = authenticationData?.ClaimsToken.Info.Username;
        OnSessionDetailsUpdated?.Invoke();

        WebStatus.DistinguishedName = authenticationData?.ClaimsToken.Info.DistinguishedName;
        WebStatus.LoggedIn = authenticationData != null;
        WebStatus.IdpDnsServers = authenticationData?.DnsServers;
        WebStatus.IdpDnsSearchDomains = authenticationData?.DnsSearchDomains;
        // Without authentication data, local DNS requests are not blocked.
        WebStatus.BlockLocalDnsRequests = authenticationData?.BlockLocalDnsRequests ?? false;
        OnWebStatusUpdated?.Invoke();
    }

    /// <summary>
    /// Only the login flag changes; username and DNS values from the expired token stay in place.
    /// </summary>
    public void OnClaimsTokenExpired()
    {
        WebStatus.LoggedIn = false;
        OnWebStatusUpdated?.Invoke();
    }

    public void OnNewEntitlementTokens(AuthorizationData authorizationData)
    {
        SessionDetails.RingfenceEnabled = authorizationData.RingfenceRules.Any();
        SessionDetails.DeviceProxyEnabled = !string.IsNullOrEmpty(authorizationData.ProxyAutoConfigUrl);

        // SiteEntitlements must be replaced before the unreachable-sites check, because that check
        // reads it to pick fallback sites.
        SiteEntitlements = authorizationData.SiteEntitlements;
        OnSessionDetailsUpdated?.Invoke();
        TriggerOnUnreachableSitesUpdated();

        (var dnsServers, var dnsSearchDomains) = authorizationData.DnsSettings.ToServersAndSearchDomains();
        // When the entitlement DNS settings yield no servers, the identity-provider servers from
        // the last claims token are used instead, and these may be null.
        WebStatus.DnsServers = dnsServers.Count > 0 ? dnsServers : WebStatus.IdpDnsServers;
        WebStatus.DnsSearchDomains = dnsSearchDomains.Count > 0 ? dnsSearchDomains : WebStatus.IdpDnsSearchDomains;
        OnWebStatusUpdated?.Invoke();
    }

    public void Suspend(bool byPolicy)
    {
        SessionDetails.Suspended = true;
        SessionDetails.SuspendedByPolicy = byPolicy;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void Resume()
    {
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnPortalBannerShown()
    {
        // No event is raised here, so subscribers see this flag only on their next update.
        SessionDetails.PortalBannerShown = true;
    }

    public void UpdateSites(List<Site> sites)
    {
        // An unchanged site list raises no events at all.
        if (Site.AreSitesEqual(sites, Sites))
        {
            return;
        }

        // Reachability is compared before Sites is replaced, while the old list is still
        // available.
        var reachabilityChanged = Site.HasReachabilityChanged(Sites, sites);

        Sites = sites;
        OnSessionDetailsUpdated?.Invoke();

        if (reachabilityChanged)
        {
            TriggerOnUnreachableSitesUpdated();
        }
    }

    protected void TriggerOnUnreachableSitesUpdated()
    {
        var unreachableSites = Sites.Where(x => x.Unreachable).Select(x => x.Name).ToList();
        var connectedSites = Sites.Where(x => x.Connected).Select(x => x.Name).ToList();
        // A fallback site is an entitled site with at least one entitlement naming a primary site
        // that is also connected. For example, if entitlements are A (primary set) and B (none)
        // and both are connected, the fallbacks are [A].
        var fallbackSites = SiteEntitlements
            .Where(x => x.Entitlements.Any(y => !string.IsNullOrEmpty(y.PrimarySite))).Select(siteEntitlement => siteEntitlement.Name)
            .Where(x => connectedSites.Contains(x))
            .ToList();

        // Without a fallback site there is no gateway to notify, so the event is skipped.
        if (!fallbackSites.Any())
        {
            Debug.Log.Debug("No fallback sites available. Not notifying any gateway about unreachable sites change.");
            return;
        }

        Debug.Log.Info($"Notifying fallback sites: {fallbackSites.ToQuotedArrayString()} " +
                       $"about unreachable sites: {unreachableSites.ToQuotedArrayString()}");

        OnSitesUnreachableUpdated?.Invoke(fallbackSites, unreachableSites);
    }

    public void CleanUp()
    {
        // Fresh instances are assigned instead of clearing the old ones, so code still holding the
        // previous objects keeps the old values. Only OnSessionDetailsUpdated is raised, not
        // OnWebStatusUpdated.
        SessionDetails = new SessionDetailsContract();
        Sites = new List<Site>();
        SiteEntitlements = new List<SiteEntitlements>();
        WebStatus = new WebStatusContract();
        OnSessionDetailsUpdated?.Invoke();
    }
}
