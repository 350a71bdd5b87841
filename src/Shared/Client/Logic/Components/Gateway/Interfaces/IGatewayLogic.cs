/*
 * Declares per-gateway logic and its factory. The logic reports whether it is connected, whether
 * it needs an update, and its name. It is advanced by Process with the current Time and can be
 * forced to reconnect or told which sites are unreachable. The factory builds one logic per site
 * id and gateway id and counts the gateways of a site.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    public interface IGatewayLogic : IDisposable
    {
        /// <summary>
        ///     Check if the gateway is connected.
        /// </summary>
        bool IsConnected { get; }

        bool NeedsUpdate { get; }

        string GatewayName { get; }

        void Process(Time currentTime);

        void ForceReconnect();

        void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames);
    }

    public interface IGatewayLogicFactory
    {
        IGatewayLogic CreateGatewayLogic(string siteId, string gatewayId, string debugName, ClientAppSource clientAppSource);

        int GetNumberOfGateways(string siteId);
    }
}
