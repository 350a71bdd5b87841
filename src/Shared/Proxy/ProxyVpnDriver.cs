/*
 * Adapts a local proxy device to the VPN driver interfaces. The constructor creates one
 * ProxyVpnDevice on localhost and re-raises its site status, control channel message and control
 * channel error events as this driver's own. Connect must come before SynchronizeSiteConfig, which
 * does nothing while not connected; it turns the site config into a deployment, serializes it to
 * JSON and hands it to the device with the config's certificates. UnDeploy, reached also through
 * Close and Dispose, clears the state and logs the device out.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Proxy;

public class ProxyVpnDriver : IVpnDriver, IVpnDriverControlChannelCommunication
{
    public event ErrorDelegate OnError;
    public event SiteStatusChangedDelegate OnSiteStatusChanged;
    public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
    public event ConnectionChangedDelegate OnConnectionChanged;
    public event NetworkIdleStatusDelegate OnNetworkIdleStatus;
    public bool OutOfSync { get; private set; }
    private bool _connected;

    public bool Connected
    {
        get { return _connected; }
        private set
        {
            _connected = value;
            // Raised on every assignment, even when the value does not change.
            OnConnectionChanged?.Invoke(_connected);
        }
    }

    public string DriverName
    {
        get => "SDP_PROXY Driver";
    }

    private SiteConfig _siteConfig;
    private readonly ProxyVpnDevice _proxyVpnDevice;

    public ProxyVpnDriver(IProxyAutoConfig proxyAutoConfig)
    {
        _proxyVpnDevice = new ProxyVpnDevice(proxyAutoConfig, "localhost", 3128, 3198, 10);
        _proxyVpnDevice.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
        _proxyVpnDevice.OnControlChannelMessageReceived += NotifyOnControlChannelMessageReceived;
        _proxyVpnDevice.OnControlChannelErrorReceived += NotifyOnControlChannelErrorReceived;
    }

    public void Connect()
    {
        _proxyVpnDevice.Connect(); 
        // Stays true from connect until the first site config is deployed or the driver is
        // undeployed.
        OutOfSync = true;
        Connected = true;
    }

    public void Dispose()
    {
        Debug.Log.Info("Disposing ProxyVpnDriver");
        Close();
    }

    public void Close()
    {
        UnDeploy();
    }

    public void UnDeploy()
    {
        Connected = false;
        OutOfSync = false;
        _siteConfig = null;
        // Runs after the local state is reset, so Connected is already false when listeners of
        // OnConnectionChanged are notified.
        _proxyVpnDevice.Logout(true);
    }

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        // Skips redeploying a config equal (by ==) to the one last deployed, and ignores configs
        // received before Connect.
        if (!Connected || _siteConfig == siteConfig) return;

        _siteConfig = siteConfig;
        Debug.Log.Debug($"Site Config received to deploy '{siteConfig}'");
        var vpnDeployment = SiteConfigToDeploy.ConvertToVpnDeployment(siteConfig);
        var json = vpnDeployment.ToJson();

        Debug.Log.Debug($"Deploying '{json}'.");
        _proxyVpnDevice.Deploy(json, _siteConfig.ClientCertificateP12, _siteConfig.CaCert);

        OutOfSync = false;
    }

    public void SetLogLevel(LogLevel logLevel)
    {
        
    }

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
    {
        
    }

    private void NotifyOnSiteStatusChanged(Client.Logic.Components.Sites.Types.Sites sites, string ip4, string ip6)
    {
        Debug.Log.Debug($"Notifying sites status change. {sites.Statuses?.ToArrayString()}");
        // Listeners get the full status first; then every site in the Disconnected state is also
        // reported once through OnControlChannelErrorReceived. A null Statuses collection skips
        // that second step.
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);

        if (sites.Statuses == null) return;
        foreach (var sitesStatus in sites.Statuses
                     .Where(sitesStatus => sitesStatus.Value.SiteState == SiteState.Disconnected))
        {
            OnControlChannelErrorReceived?.Invoke(sitesStatus.Key);
        }
    }

    private void NotifyOnControlChannelMessageReceived(string siteId, object message)
    {
        OnControlChannelMessageReceived?.Invoke(siteId, message);
    }

    private void NotifyOnControlChannelErrorReceived(string siteId)
    {
        OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
    {
        // Forwards directly to the device without checking Connected.
        _proxyVpnDevice.SendToServer(contract);
    }
}
