/*
 * Contract for a VPN driver that the client connects, configures per site and tears down, with
 * site status, errors and network idleness reported through events. LogExtraInfo has an empty
 * default body, so implementations need not provide it.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public interface IVpnDriver : IDisposable, IVpnDriverControlChannelCommunication
{
    event SiteStatusChangedDelegate OnSiteStatusChanged;
    event ErrorDelegate OnError;
    event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    bool OutOfSync { get; }
    string DriverName { get; }

    void Connect();
    void Close();
    void UnDeploy();
    void SynchronizeSiteConfig(SiteConfig siteConfig);
    void SetLogLevel(LogLevel logLevel);
    void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites);

    void LogExtraInfo()
    {
    }
}
