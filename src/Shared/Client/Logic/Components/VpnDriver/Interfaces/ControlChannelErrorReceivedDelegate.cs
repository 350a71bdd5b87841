using System;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    ///     Delegate type for when a control channel error has been detected.
    /// </summary>
    /// <param name="siteId">The site id.</param>
    public delegate void ControlChannelErrorReceivedDelegate(String siteId);
}
