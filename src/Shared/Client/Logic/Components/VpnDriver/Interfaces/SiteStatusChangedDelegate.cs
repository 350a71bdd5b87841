using Shared.Client.Logic.Components.Sites.Types;
using System;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    ///     Delegate type for site status changed handling.
    /// </summary>
    /// <param name="sites">The updated states for sites</param>
    /// <param name="ip4">IPv4 of VPN tunnel</param>
    /// <param name="ip6">IPv6 of VPN tunnel</param>
    public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string ip4, string ip6);
}
