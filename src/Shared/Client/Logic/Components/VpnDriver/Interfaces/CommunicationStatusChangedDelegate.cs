using System;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    ///     Delegate type for VPND communication status changed handling.
    /// </summary>
    /// <param name="status">The new status</param>
    public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);
}
