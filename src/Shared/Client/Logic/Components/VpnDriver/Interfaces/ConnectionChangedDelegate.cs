using System;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    ///     Delegate type for VPND connection status changed handling.
    /// </summary>
    /// <param name="connected">true if the application is connected to the VPND.</param>
    public delegate void ConnectionChangedDelegate(Boolean connected);

    /// <summary>
    /// Declared alongside ConnectionChangedDelegate. It carries a VPN error code together with a
    /// message.
    /// </summary>
    public delegate void ErrorDelegate(Shared.Vpn.VpnErrorCode code, string message);
}
