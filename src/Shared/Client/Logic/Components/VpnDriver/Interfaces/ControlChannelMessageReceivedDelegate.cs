using System;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    ///     Delegate type for when a control channel message has been received.
    /// </summary>
    /// <param name="message">The message received.</param>
    public delegate void ControlChannelMessageReceivedDelegate(string siteId, object message);
}
