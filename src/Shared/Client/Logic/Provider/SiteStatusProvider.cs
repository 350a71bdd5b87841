/*
 * Builds the site configuration from entitlement tokens and certificates, and holds the latest
 * site statuses for other components to poll. SiteConfig is rebuilt whenever entitlement tokens,
 * the VPN certificate or the CA certificate change, and OnSiteConfigUpdated is raised. Writers
 * replace the statuses through Sites, which flags a change and raises OnVpndDisconnected for every
 * site that was up and has now gone. GetSitesOnChange hands out the snapshot and clears the flag.
 * Gateway disconnect requests are queued until PopDisconnectedSites drains them. The statuses and
 * the queue share the instance lock, while the logged-in set locks on itself.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

public class SiteStatusProvider : ISiteStatusProvider
{
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    /// <summary>
    /// Disconnect requests queued by SitesLogic and drained by PopDisconnectedSites.
    /// </summary>
    private readonly List<DisconnectedGateway> _disconnectedGateways = new();
    /// <summary>
    /// Names of the gateways currently logged in; guarded by its own lock.
    /// </summary>
    private readonly HashSet<string> _loggedInGateways = new();
    private Components.Sites.Types.Sites _sites = new();
    /// <summary>
    /// Set by the Sites setter and cleared by GetSitesOnChange.
    /// </summary>
    private bool _sitesChanged;

    public event SiteConfigUpdated? OnSiteConfigUpdated;

    public event VpndDisconnectedDelegate? OnVpndDisconnected;

    public SiteConfig? SiteConfig { get; private set; }

    /// <summary>
    /// Write-only; readers get the snapshot through GetSitesOnChange.
    /// </summary>
    public Components.Sites.Types.Sites Sites
    {
        set
        {
            List<string> lostSites;
            lock (this)
            {
                // A site is lost if it was not Disconnected before and is now missing or
                // Disconnected. Example: old A and B up, new only A gives [B]. Sites that were
                // already disconnected are never reported.
                lostSites = _sites.Statuses
                    .Where(site => site.Value.SiteState != SiteState.Disconnected &&
                                   (!value.Statuses.TryGetValue(site.Key, out var status) || status.SiteState == SiteState.Disconnected))
                    .Select(site => site.Key)
                    .ToList();
                _sites = value;
                _sitesChanged = true;
            }

            // Raised after the lock is released, so handlers do not run while holding it.
            lostSites.ForEach(siteId => OnVpndDisconnected?.Invoke(siteId));
        }
    }

    /// <summary>
    /// These three fall back to false, null and false when no authorization data is present yet.
    /// </summary>
    public bool TamperProofing => _tokenProvider.AuthorizationData?.TamperProofing ?? false;

    public string? ProxyAutoConfigUrl => _tokenProvider.AuthorizationData?.ProxyAutoConfigUrl;

    public bool ProxyAutoConfigPersist => _tokenProvider.AuthorizationData?.ProxyAutoConfigPersist ?? false;

    /// <summary>
    /// While true, ArePrerequisitesFulfilled returns false.
    /// </summary>
    public bool Suspended { get; set; }

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;

        // Dispose unsubscribes from all three events.
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
        _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated += UpdateSiteConfig;
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
        _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated -= UpdateSiteConfig;
    }

    public void UpdateSiteConfig()
    {
        var authorizationData = _tokenProvider.AuthorizationData;
        var vpnCertificate = _certificateProvider.VpnCertificate;
        // Needs both authorization data and a non-empty VPN certificate; the CA certificate is not
        // checked. Otherwise the previous SiteConfig stays unchanged.
        if (authorizationData == null || string.IsNullOrEmpty(vpnCertificate))
        {
            Log.Debug("Site config not ready: waiting for entitlement tokens and VPN certificate.");
            return;
        }

        // Builds one site per entitlement token, in token order.
        var sites = authorizationData.Tokens.Select(token => SiteParser.CreateSite(token, CreateSpa(token))).ToList();
        SiteConfig = new SiteConfig(sites, vpnCertificate, _certificateProvider.CaCertificate)
        {
            ProxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl, ProxyAutoConfigPersist = authorizationData.ProxyAutoConfigPersist
        };
        Log.Info($"Site config updated. {SiteConfig}");
        // Raised on the caller's thread, outside any lock.
        OnSiteConfigUpdated?.Invoke(SiteConfig);
    }

    public bool GetSitesOnChange(out Components.Sites.Types.Sites sites)
    {
        lock (this)
        {
            // The flag is read and cleared under the lock, so each change is reported once. The
            // same object is returned on every call until Sites is set again.
            sites = _sites;
            var changed = _sitesChanged;
            _sitesChanged = false;
            return changed;
        }
    }

    public void SetAllSitesDisconnected()
    {
        // An empty snapshot makes every site that was up count as lost, so each one raises
        // OnVpndDisconnected.
        Sites = new Components.Sites.Types.Sites();
    }

    public void DisconnectGateway(string siteId, string gatewayId)
    {
        lock (this)
        {
            // Duplicate requests are not filtered.
            _disconnectedGateways.Add(new DisconnectedGateway(siteId, gatewayId));
        }
    }

    public List<DisconnectedGateway> PopDisconnectedSites()
    {
        lock (this)
        {
            // Copies the queue and clears it under the lock, so each request reaches exactly one
            // caller.
            var disconnectedGateways = _disconnectedGateways.ToList();
            _disconnectedGateways.Clear();
            return disconnectedGateways;
        }
    }

    public bool ArePrerequisitesFulfilled()
    {
        // Requires not suspended, a built SiteConfig, and a claims token that is neither NotValid
        // nor Expired.
        return !Suspended
               && SiteConfig != null
               && _tokenProvider.ClaimsTokenValidity is not (TokenValidity.NotValid or TokenValidity.Expired);
    }

    public void SetLoggedInToGateway(string gatewayName, bool loggedIn)
    {
        lock (_loggedInGateways)
        {
            // Set semantics make repeated adds or removes of the same name harmless.
            if (loggedIn)
            {
                _loggedInGateways.Add(gatewayName);
            }
            else
            {
                _loggedInGateways.Remove(gatewayName);
            }
        }
    }

    public bool IsLoggedInToGateway(string gatewayName)
    {
        lock (_loggedInGateways)
        {
            return _loggedInGateways.Contains(gatewayName);
        }
    }

    private SpaConfigWithMode CreateSpa(EntitlementToken entitlementToken)
    {
        var spa = _certificateProvider.GetSpa(entitlementToken);
        // The mode is "none" when the SPA entry has no key, and "udp-tcp" otherwise.
        return new SpaConfigWithMode { Name = spa.Name, Key = spa.Key, Mode = spa.Key == null ? "none" : "udp-tcp" };
    }

    private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
    {
        // Rebuilds from the token provider's current AuthorizationData through UpdateSiteConfig.
        UpdateSiteConfig();
    }
}
