/*
 * Declares a disposable source of site status. It holds the site config, tamper-proofing and proxy
 * auto-config settings, and reports suspension and whether prerequisites are fulfilled. It also
 * hands out disconnected gateways and answers whether a named gateway is logged in.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ISiteStatusProvider : IDisposable
    {
        event SiteConfigUpdated OnSiteConfigUpdated;

        event VpndDisconnectedDelegate OnVpndDisconnected;

        SiteConfig SiteConfig { get; }

        /// <summary>
        /// Write-only: the provider is given Sites through this setter but exposes no getter for
        /// them.
        /// </summary>
        Shared.Client.Logic.Components.Sites.Types.Sites Sites { set; }

        bool TamperProofing { get; }

        string ProxyAutoConfigUrl { get; }

        bool ProxyAutoConfigPersist { get; }

        bool Suspended { get; }

        void SetAllSitesDisconnected();

        List<DisconnectedGateway> PopDisconnectedSites();

        bool ArePrerequisitesFulfilled();

        bool IsLoggedInToGateway(string gatewayName);
    }
}
