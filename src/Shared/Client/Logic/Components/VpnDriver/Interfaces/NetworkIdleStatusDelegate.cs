using System;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    ///     Delegate type for network idle status handling.
    /// </summary>
    /// <param name="secondsIdle">Number of seconds network has been idle.</param>
    public delegate void NetworkIdleStatusDelegate(UInt32 secondsIdle);
}
