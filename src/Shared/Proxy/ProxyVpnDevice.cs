/*
 * Runs a local HTTP proxy through a native proxy library and connects it to VPN sites, making that
 * proxy act as the VPN device. The constructor configures the native proxy from the OS proxy
 * settings and starts its run loop on a background thread. Deploy and Restart call Redeploy, which
 * starts one connect thread per site; each connected site is registered as a native gateway with
 * its routes and then sets up DNS and PAC handling. Native callbacks reach back through GCHandles
 * to report control packets, closed gateways, errors and PAC updates. Logout removes the gateways
 * and restores or enforces the OS proxy settings.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// Raised with the whole status collection and the first IPv4 and IPv6 found among the deployed
/// sites.
/// </summary>
public delegate void OnProxySiteStatusChangedDelegate(global::Shared.Client.Logic.Components.Sites.Types.Sites sites, string? ip4, string? ip6);

/// <summary>
/// Raised by SendTo with the reply parsed as JSON, which may be null.
/// </summary>
public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteName, JsonNode? message);

/// <summary>
/// Raised by SendToServer when no registered site has the contract's site id or the site fails to
/// send.
/// </summary>
public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteName);

public class ProxyVpnDevice : IVpnDevice
{
    public event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
    public event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

    private const string _debugName = "VPN Proxy Device";

    /// <summary>
    /// Current deployment; null before Deploy and after a full Logout, and SetSiteStatus, Redeploy
    /// and ConnectSite do nothing while it is null.
    /// </summary>
    private VpnDeployment? _vpnDeployment;
    /// <summary>
    /// True while Deploy or Restart is redeploying; VpnProxySiteClose reads it to skip reconnecting
    /// gateways that the redeploy itself tears down.
    /// </summary>
    private bool _redeploying;
    /// <summary>
    /// Cleared by Logout to stop ConnectSite retry loops and make ReconnectSite a no-op; set again
    /// by Redeploy.
    /// </summary>
    private bool _keepConnecting = true;
    /// <summary>
    /// Number of connect threads still running, changed with Interlocked; Redeploy polls it to wait
    /// for the first site.
    /// </summary>
    private int _connectingSites;

    /// <summary>
    /// The raw deployment inputs from the last Deploy, kept so an identical repeated call returns
    /// early.
    /// </summary>
    private string? _jsonDeployment;
    private string? _p12;
    private string? _ca;
    private string? _ip4;
    private string? _ip6;

    private readonly Sites _sites = new();
    /// <summary>
    /// Registered sites keyed by site name; every access locks the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new();
    /// <summary>
    /// Guards only _redeploying, so only one Restart can begin while a redeploy is in progress.
    /// </summary>
    private readonly object _redeployLock = new();

    /// <summary>
    /// Static, so the static PAC callback can reach it; every instance overwrites it.
    /// </summary>
    private static IProxyAutoConfig _proxyAutoConfig = null!;

    /// <summary>
    /// The callback delegates are held in static fields so they stay reachable for as long as
    /// native code keeps their function pointers.
    /// </summary>
    private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;

    private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;

    private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;

    private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;

    private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

    /// <summary>
    /// OS PAC script captured at construction and restored into the native proxy by a full Logout.
    /// </summary>
    private string _currentPacScript = string.Empty;
    /// <summary>
    /// Last PAC script pushed from the deployment policy; lets Redeploy skip pushing an unchanged
    /// script.
    /// </summary>
    private string _enforcePacScript = string.Empty;
    /// <summary>
    /// OS proxy settings captured at construction; a full Logout writes them back unless the
    /// deployment asks to keep its own PAC URL.
    /// </summary>
    private static OsProxyConfig _currentOsProxyConfig = null!;
    private readonly nint _proxyPtr;
    private bool _proxyRunning = false;
    private readonly Thread _sdpProxyThread;

    public ProxyVpnDevice(IProxyAutoConfig? proxyAutoConfig = null,
        string listenHost = "localhost",
        ushort listenPort = 3128,
        ushort listenPacScriptPort = 3198,
        sbyte maxListenPorts = 10)
    {
        // The handle lets the native error callback carry this instance as its parameter.
        var thisPtr = GCHandle.Alloc(this);

        _proxyPtr = SdpProxyWrapper.sdp_proxy_new();

        SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
        // Both listeners take a starting port plus a maximum port count, e.g. 3128 with 10 ports.
        SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
        SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int) Log.Level);
        SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(thisPtr));
        SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
        _proxyRunning = false;

        _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
        _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();
        // If the OS auto-config URL already points at this proxy's own PAC listener, it is cleared
        // so the captured settings are not this proxy's own URL.
        if (_currentOsProxyConfig.AutoConfigUrl.StartsWith($"http://{listenHost}:{listenPacScriptPort}/"))
        {
            _currentOsProxyConfig.AutoConfigUrl = "";
            _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
            _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
        }

        _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
        SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

        // The OS HTTP proxy becomes the upstream default only when it is enabled and is the only
        // configured proxy.
        if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
        {
            Log.Info($"Setting default proxy to use: {_currentOsProxyConfig.HttpProxy.Server}:{_currentOsProxyConfig.HttpProxy.Port}");
            SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, $"{_currentOsProxyConfig.HttpProxy.Server}:{_currentOsProxyConfig.HttpProxy.Port}");
        }

        if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
        {
            // ProxyOverride is a semicolon list; each entry except "<local>" is passed on as a
            // no-proxy regular expression.
            var excludedHostPorts = _currentOsProxyConfig.ProxyOverride.Split(';');
            foreach (var ep in excludedHostPorts)
            {
                if (ep != "<local>")
                {
                    Log.Info($"Not using any proxy for hostnames or IPs matching: {ep}");
                    SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, ep);
                }
            }
        }

        Log.Info("Running Evsatix Sdp Proxy");
        // The native run loop blocks, so it runs on a background thread that does not keep the
        // process alive.
        _sdpProxyThread = new Thread(SdpProxyLoop)
        {
            IsBackground = true
        };
        _sdpProxyThread.Start();
    }

    ~ProxyVpnDevice()
    {
        // Stops, joins and frees the native proxy only while its loop is still marked running.
        if (_proxyRunning && _proxyPtr != IntPtr.Zero)
        {
            Log.Info("Stopping SdpProxy Loop Thread.");
            SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
            Log.Info("Waiting for SdpProxy loop thread to stop.");
            _sdpProxyThread.Join();
            SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
            Log.Info("SdpProxy loop thread stopped.");
        }
    }

    /// <summary>
    /// Called from native code when a registered gateway receives a control packet; param is the
    /// site handle allocated in ConnectSite, and the native buffer is copied into a managed array
    /// before the site handles it.
    /// </summary>
    protected static void VpnProxySiteHandlerControlPacket(long id, nint buf, int len, nint param)
    {
        var handle = GCHandle.FromIntPtr(param);
        var vpnProxySite = (VpnProxySite) handle.Target!;
        Log.Debug($"Vpn Control Packet Received on site: '{vpnProxySite.Name}' ControlPacketLen: {len}");
        var bufCopy = new byte[len];
        Marshal.Copy(buf, bufCopy, 0, len);
        vpnProxySite.HandleControlPacket(bufCopy, len, true);
    }

    /// <summary>
    /// Called from native code when a gateway closes; param is the device handle from ConnectSite
    /// and id is the gateway id. During a redeploy, or when no registered site has that id, nothing
    /// happens; otherwise the site is reported Down and reconnected.
    /// </summary>
    protected static void VpnProxySiteClose(long id, nint param)
    {
        if (param != IntPtr.Zero)
        {
            var handle = GCHandle.FromIntPtr(param);
            var device = (ProxyVpnDevice) handle.Target!;
            var vpnProxySite = device.GetProxySiteByVpnId(id);

            if (!device.IsRedeploying && vpnProxySite != null)
            {
                Log.Info($"Vpn Site '{vpnProxySite.Name}' closed. Reconnecting.");
                device.SetSiteStatus(vpnProxySite.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                device.ReconnectSite(vpnProxySite);
            }
        }
    }

    /// <summary>
    /// The param carries this instance's handle, but only the message is logged.
    /// </summary>
    protected static void ProxyError(string message, nint param)
    {
        Log.Error(_debugName.CreateCallerLog($"Error: {message}"));
    }

    /// <summary>
    /// Maps the native integer level to LogLevel; any value that is not one of those members is
    /// logged as a warning that says the level was invalid.
    /// </summary>
    protected static void ProxyLog(string? message, int level)
    {
        var logLevel = (LogLevel) level;
        switch (logLevel)
        {
            case LogLevel.Debug:
                Log.Debug(_debugName.CreateCallerLog($"{message}"));
                break;
            case LogLevel.Dump:
                Log.Dump(_debugName.CreateCallerLog($"{message}"));
                break;
            case LogLevel.Error:
                Log.Error(_debugName.CreateCallerLog($"{message}"));
                break;
            case LogLevel.Fatal:
                Log.Fatal(_debugName.CreateCallerLog($"{message}"));
                break;
            case LogLevel.Info:
                Log.Info(_debugName.CreateCallerLog($"{message}"));
                break;
            case LogLevel.Trace:
                Log.Trace(_debugName.CreateCallerLog($"{message}"));
                break;
            case LogLevel.Warn:
                Log.Warn(_debugName.CreateCallerLog($"{message}"));
                break;
            default:
                Log.Warn(_debugName.CreateCallerLog($"Invalid Log Level. Message: {message}"));
                break;
        }
    }

    /// <summary>
    /// The native proxy reports the URL of the PAC script it serves; a non-empty URL becomes the OS
    /// auto-config URL, and an empty one is ignored.
    /// </summary>
    protected static void ProxyPacUpdated(string pacurl)
    {
        if (!string.IsNullOrEmpty(pacurl))
        {
            Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
            var os = new OsProxyConfig
            {
                AutoConfigUrl = pacurl,
                IsAutoConfigUrlEnabled = true
            };

            _proxyAutoConfig.SetOsProxyConfig(os);
        }
    }

    public string? Ip6 => _ip6;

    public string? Ip4 => _ip4;

    public bool IsRedeploying => _redeploying;

    /// <summary>
    /// No work here; sites are connected through Deploy and Restart.
    /// </summary>
    public void Connect()
    {
    }

    /// <summary>
    /// Linear scan over registered sites by native gateway id; returns null when none matches, e.g.
    /// after Logout cleared the dictionary.
    /// </summary>
    public VpnProxySite? GetProxySiteByVpnId(long id)
    {
        lock (_vpnProxySites)
        {
            foreach (var v in _vpnProxySites)
            {
                if (v.Value.ProxySiteId == id)
                {
                    return v.Value;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Packets travel through the native proxy, so this only logs and reports success.
    /// </summary>
    public bool WritePacket(byte[] pkt, int len)
    {
        Log.Info("WritePacket: Do Nothing");
        return true;
    }

    /// <summary>
    /// Ignored while there is no deployment. Each entry produced from the arguments overwrites the
    /// status of the same name, and listeners receive the whole collection while the lock is still
    /// held.
    /// </summary>
    public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode = VpnErrorCode.None)
    {
        if (_vpnDeployment == null)
        {
            return;
        }

        Log.Info($"Update Site Status '{site}' - Status: {status}");
        lock (_sites)
        {
            var sitesToUpdate = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode);
            foreach (var siteStatus in sitesToUpdate)
            {
                var siteName = siteStatus.Key;
                var siteConfig = siteStatus.Value;
                _sites.Statuses[siteName] = siteConfig;
            }

            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }

    public void Deploy(string deploymentJson, string p12, string ca)
    {
        // A null argument is rejected with a warning, and the current deployment stays.
        if (deploymentJson == null || p12 == null || ca == null)
        {
            Log.Warn($"Got bad deployment {deploymentJson} * {ca}");
            return;
        }

        // Two checks avoid needless redeploys: identical input strings, then a deserialized
        // deployment equal to the current one.
        if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
        {
            return;
        }

        var newDeployment = Serializer.ToObject<VpnDeployment>(deploymentJson)!;
        if (newDeployment.Equals(_vpnDeployment))
        {
            return;
        }

        // Unlike Restart, Deploy sets the flag without checking it first, and the finally block
        // always clears it, even when Redeploy throws.
        lock (_redeployLock)
        {
            _redeploying = true;
        }

        try
        {
            _p12 = p12;
            _ca = ca;
            _jsonDeployment = deploymentJson;
            _vpnDeployment = newDeployment;
            Redeploy();
        }
        finally
        {
            lock (_redeployLock)
            {
                _redeploying = false;
            }
        }
    }

    public void SendToServer(VpnDriverControlChannelMessageContract contract)
    {
        // Only the logged copy is masked: e.g. "claimsToken":"abc" becomes "claimsToken":"*"; the
        // message actually sent is serialized again from contract.Message.
        var msg = Regex.Replace(Serializer.ToJson(contract), "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", "\"$1\":\"*\"");
        var success = false;
        // SiteId is used as the key into the name-keyed site dictionary.
        lock (_vpnProxySites)
        {
            if (_vpnProxySites.TryGetValue(contract.SiteId, out var site))
            {
                Log.Debug($"SendToServer / {site.Name} : {msg}");
                success = site.SendTo(Serializer.ToJson(contract.Message));
            }
        }
        if (!success)
        {
            OnControlChannelErrorReceived?.Invoke(contract.SiteId);
        }
    }

    /// <summary>
    /// Receives a site's reply text, parses it as JSON and forwards it to listeners under the given
    /// site name.
    /// </summary>
    public void SendTo(string site, string msg)
    {
        Log.Debug($"SendTo reply {msg}");
        var jsonrpc = Serializer.ToObject<JsonNode>(msg);
        OnControlChannelMessageReceived?.Invoke(site, jsonrpc);
    }

    public void Restart()
    {
        Log.Info("Restarting connection with all sites");
        // The check and the set happen under one lock, so a second Restart during a redeploy
        // returns at once.
        lock (_redeployLock)
        {
            if (_redeploying)
            {
                // already in the process of redeploy
                return;
            }

            _redeploying = true;
        }

        // Runs on its own thread so the caller is not blocked by the pause and the waits in
        // Redeploy. With undeploy false Logout only logs, so the work is a one-second pause and
        // Redeploy(false), which keeps the current site statuses.
        var t = new Thread(() =>
        {
            try
            {
                Logout(false);
                Thread.Sleep(1000);
                Redeploy(false);
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        });
        t.Start();
    }

    public void Logout(bool undeploy = true)
    {
        Log.Info($"Logout undeploy={undeploy}");
        // A full logout needs a deployment; without one, or with undeploy false, only the log
        // lines run.
        if (undeploy && _vpnDeployment != null)
        {
            var oldDeployment = _vpnDeployment;
            _vpnDeployment = null;
            _p12 = null;
            _ca = null;
            _jsonDeployment = null!;
            _ip4 = null!;
            _ip6 = null!;

            // Cleared before the gateways are removed so the connect threads and ReconnectSite
            // stop retrying.
            _keepConnecting = false;

            lock (_vpnProxySites)
            {
                Log.Debug("Sites Logout");
                // Only sites in the old deployment that are still registered are torn down:
                // gateway removed, a half-second pause, then logout and tunnel close with status
                // sent.
                foreach (var site in oldDeployment?.Sites ?? new List<VpnSite>())
                {
                    if (_vpnProxySites.ContainsKey(site.Name))
                    {
                        var vpnProxySite = _vpnProxySites[site.Name];
                        if (vpnProxySite != null)
                        {
                            Log.Info($"Unregistering site '{site.Name}' from SdpProxy");
                            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, vpnProxySite.ProxySiteId);
                            Thread.Sleep(500);
                            vpnProxySite.Logout();
                            vpnProxySite.CloseTunnel(sendStatus: true);
                        }
                    }
                }

                _vpnProxySites.Clear();
            }

            // Mark all sites down and reset their status
            MarkAllSitesDown();
            lock (_sites)
            {
                _sites.Statuses.Clear();
            }

            // A deployment marked to persist its PAC URL leaves that URL in the OS settings;
            // otherwise the captured OS settings and PAC script are restored and the enforced
            // script is forgotten.
            if (oldDeployment.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(oldDeployment.ProxyAutoConfigUrl))
            {
                Log.Info($"Leaving policy enforced settings to Proxy Auto Config Url: '{oldDeployment.ProxyAutoConfigUrl}'");
                var os = new OsProxyConfig
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = oldDeployment.ProxyAutoConfigUrl
                };
                _proxyAutoConfig.SetOsProxyConfig(os);
            }
            else
            {
                Log.Info("Restoring OS Proxy Settings.");
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
                SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);
                _enforcePacScript = string.Empty;
            }
        }

        Log.Info("Logout finished");
    }

    /// <summary>
    /// Resets host, IP, status and error for every known site in place and notifies listeners once.
    /// </summary>
    private void MarkAllSitesDown()
    {
        lock (_sites)
        {
            foreach (var s in _sites.Statuses)
            {
                s.Value.Host = null;
                s.Value.Ip = null;
                s.Value.Status = "disconnected";
                s.Value.VpnErrorCode = VpnErrorCode.None;
            }

            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }

    /// <summary>
    /// With newSites true the status collection is rebuilt with one empty status per deployed site;
    /// with false the existing statuses stay.
    /// </summary>
    private void Redeploy(bool newSites = true)
    {
        if (_vpnDeployment == null)
        {
            Log.Warn("Deploy nothing");
            return;
        }

        lock (_sites)
        {
            if (newSites)
            {
                _sites.Statuses.Clear();
                foreach (var site in _vpnDeployment.Sites)
                {
                    _sites.Statuses[site.Name] = new SiteStatus();
                }
            }
        }

        Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

        string? ip4 = null;
        string? ip6 = null;

        _keepConnecting = true;

        // Registered gateways are reset in the native proxy before the sites connect again.
        lock (_vpnProxySites)
        {
            if (_vpnProxySites.Count > 0)
            {
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                _vpnProxySites.Clear();
            }
        }

        // The device addresses are the first non-null Ip4 and Ip6 in site order; e.g. sites with
        // Ip4 null then "a" give "a".
        foreach (var site in _vpnDeployment.Sites)
        {
            if (ip4 == null)
            {
                ip4 = site.Ip4;
            }

            if (ip6 == null)
            {
                ip6 = site.Ip6;
            }

            Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");
            var vpnProxySite = new VpnProxySite(site, this);
            // ReconnectSite starts the connect thread and returns after a short stagger, so sites
            // connect in parallel.
            ReconnectSite(vpnProxySite);
            _ip4 = ip4;
            _ip6 = ip6;
        }

        Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);
        bool noSites;
        // Polls every 500 ms, always at least once, until a site has registered or no connect
        // thread is left; a deployment with no sites waits one pause.
        do
        {
            lock (_vpnProxySites)
            {
                noSites = (_vpnProxySites.Count == 0);
            }

            Thread.Sleep(500);
        } while (noSites && _connectingSites > 0);

        var setupDnsRewriter = false;
        var for_servers = new List<string>();
        var for_domains = new List<string>();
        // Only entries without a colon (IPv4) become default DNS servers, and only when an IPv4
        // address was allocated.
        foreach (var ds in _vpnDeployment.DnsServers ?? new List<string>())
        {
            if (ds.IndexOf(':') == -1 && _ip4 != null)
            {
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, ds);
                for_servers.Add(ds);
                Log.Info("Default DNS Server: " + ds);
            }
        }

        foreach (var ds in _vpnDeployment.SearchDomains ?? new List<string>())
        {
            var server = string.Empty;
            var domain = ds;
            // Entries in the form dns.server.<server>.<domain> name a DNS server for a domain, and
            // any such entry turns on the DNS rewriter.
            if (ds.StartsWith("dns.server."))
            {
                setupDnsRewriter = true;
                const int SERVER_SIZE = 11; //  "dns.server.".Length;
                // Difference in IPv6 address includes one extra colon
                if (ds.IndexOf(':', SERVER_SIZE) == -1)
                {
                    // For IPv4 the server ends at the fourth dot after the prefix:
                    // "dns.server.a.b.c.d.corp" gives server "a.b.c.d" and domain "corp"; fewer
                    // than four dots after the prefix leaves the entry invalid.
                    var it = 0;
                    var sp = SERVER_SIZE;
                    for (; it < 4 && (sp = ds.IndexOf('.', sp + 1)) != -1;)
                    {
                        ++it;
                    }

                    if (sp == -1)
                    {
                        domain = string.Empty;
                        Log.Warn("Invalid DNS Search Domain: " + ds);
                    }
                    else
                    {
                        domain = ds.Substring(sp + 1);
                        server = ds.Substring(SERVER_SIZE, sp - SERVER_SIZE);
                        // The full original entry, not the split parts, is what goes to the
                        // rewriter.
                        for_domains.Add(ds);
                    }
                }
                else
                {
                    // For IPv6 the server ends at the first dot: "dns.server.x::y.corp" gives
                    // server "x::y" and domain "corp".
                    var sp = ds.IndexOf('.', SERVER_SIZE);
                    if (sp == -1)
                    {
                        domain = string.Empty;
                        Log.Warn("Invalid DNS Search Domain: " + ds);
                    }
                    else
                    {
                        domain = ds.Substring(sp + 1);
                        server = ds.Substring(SERVER_SIZE, sp - SERVER_SIZE);
                        for_domains.Add(ds);
                    }
                }
            }

            // Invalid entries are skipped. A plain search domain has no server part and is added
            // as it is.
            if (domain != string.Empty)
            {
                //
                // Special support for .default and .nxdomain.
                // .default is a special domain that sets the default DNS server. This
                // is needed when using an external DNS server since the SearchDomains
                // list is scanned before the default DNS servers config.
                // .nxdomain is a special to turn off all DNS servers. This is needed to
                // prevent some DNS servers to leak numerous errors when a domain
                // is matched. This is not a problem with dns.rw enabled, but only
                // when settling for plain IP address of the .dns.server. list.
                //
                if (domain == "default" && server != string.Empty)
                {
                    Log.Info("Found special DNS domain .default");
                    Log.Info("Default DNS Server: " + server);
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, server);
                    for_servers.Add(server);
                }
                else if (domain == "nxdomain" && server != string.Empty)
                {
                    Log.Info("Skipping special DNS domain .nxdomain");
                }
                else
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, domain);
                    if (server != string.Empty)
                    {
                        Log.Info("DNS Server " + server + " will be used for Domain: " + domain);
                    }
                    else
                    {
                        Log.Info("DNS Domain " + domain + " added");
                    }
                }
            }
        }

        // Servers and domains go to the rewriter as comma-joined lists, and only when some entry
        // used the dns.server prefix.
        var sServers = string.Join(',', for_servers);
        var sDomains = string.Join(',', for_domains);
        if (setupDnsRewriter)
        {
            SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, sServers, sDomains);
        }

        // A policy PAC URL is turned into a script and pushed to the native proxy only when it
        // differs from the last one pushed; without a policy URL the remembered script is cleared.
        if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
        {
            Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
            var patched = new OsProxyConfig
            {
                IsAutoConfigUrlEnabled = true,
                AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
            };
            var pacScript = patched.GetProxyAutoConfigScript();
            Log.Debug("Pac File Content " + pacScript);
            if (_enforcePacScript != pacScript)
            {
                SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, pacScript);
                _enforcePacScript = pacScript;
            }
        }
        else
        {
            _enforcePacScript = string.Empty;
        }
    }

    /// <summary>
    /// A site already registered (id not -1) has its gateway removed, a half-second pause, its id
    /// reset and its tunnel closed before it connects again.
    /// </summary>
    public void ReconnectSite(VpnProxySite site)
    {
        if (!_keepConnecting)
        {
            return;
        }

        if (site.ProxySiteId != -1)
        {
            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
            Thread.Sleep(500);
            site.ProxySiteId = -1;
            site.CloseTunnel(sendStatus: true);
            Log.Info($"Reconnecting to Site: '{site.Name}'");
        }

        // The counter rises before the thread starts, so the wait loop in Redeploy already counts
        // this site.
        Interlocked.Increment(ref _connectingSites);
        var t = new Thread(() =>
        {
            ConnectSite(site);
            Interlocked.Decrement(ref _connectingSites);
        }) { IsBackground = true, };
        t.Start();
        Thread.Sleep(50);
    }

    /// <summary>
    /// Retries every 2 seconds until the site connects, Logout clears _keepConnecting, or a
    /// certificate, server-name or CRL error stops it.
    /// </summary>
    private void ConnectSite(VpnProxySite site)
    {
        var deployment = _vpnDeployment;
        if (deployment == null)
        {
            Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
            return;
        }

        while (_keepConnecting)
        {
            var code = site.Connect(_p12, _ca);
            if (code == VpnErrorCode.None)
            {
                Log.Info($"Site '{site.Name}' connected. Registering in SdpProxy");

                // The site handle travels with the control-packet callback and the device handle
                // with the close callback.
                var siteHandle = GCHandle.Alloc(site);
                var self = GCHandle.Alloc(this);
                site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(
                    _proxyPtr,
                    site.Name ?? "",
                    site.Ip4 ?? "",
                    site.Ip6 ?? "",
                    site.Tunnel,
                    vpnCtrlCallback, GCHandle.ToIntPtr(siteHandle),
                    vpnCloseCallback, GCHandle.ToIntPtr(self));
                Log.Info($"Site '{site.Name}' registered in SdpProxy");

                // Keeping a reference on .Net side.
                lock (_vpnProxySites)
                {
                    // Stored only after the native gateway exists, so GetProxySiteByVpnId finds it
                    // by the returned id.
                    _vpnProxySites[site.Name] = site;
                }

                Log.Info($"Registering routes for '{site.Name}'");
                // A route is added only when the site has an address of its family, judged by a
                // colon in the part before the slash; e.g. an IPv6 route is skipped when site.Ip6
                // is null.
                foreach (var route in site.Routes)
                {
                    var parts = route.Split('/');
                    if (parts[0].IndexOf(':') == -1 && site.Ip4 != null || parts[0].IndexOf(':') != -1 && site.Ip6 != null)
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Log.Debug($"Site '{site.Name}' Static route: {route}");
                    }
                }

                foreach (var route in site.ExcludedRoutes)
                {
                    var parts = route.Split('/');
                    if (parts[0].IndexOf(':') == -1 && site.Ip4 != null || parts[0].IndexOf(':') != -1 && site.Ip6 != null)
                    {
                        AddSiteExcludedRoute(site.ProxySiteId, route);
                        Log.Debug($"Site '{site.Name}' Excluded route: {route}");
                    }
                }

                foreach (var route in site.DynamicRoutes)
                {
                    var parts = route.Split('/');
                    if (parts[0].IndexOf(':') == -1 && site.Ip4 != null || parts[0].IndexOf(':') != -1 && site.Ip6 != null)
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Log.Debug($"Site '{site.Name}' Dynamic route: {route}");
                    }
                }

                break;
            }

            // Any failure other than these certificate, server-name and CRL codes is treated as
            // transient and retried.
            if (code
                is not (VpnErrorCode.BadClientCertificate
                or VpnErrorCode.BadServerCertificate
                or VpnErrorCode.BadCACertificate
                or VpnErrorCode.ServerNameError
                or VpnErrorCode.CrlMissing
                or VpnErrorCode.CrlCertRevoked))
            {
                Thread.Sleep(2000);
                continue;
            }

            // Serious, unrecoverable SSL errors abort the connection.
            Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
            break;
        }
    }

    /// <summary>
    /// Used for IPv4 and IPv6 routes alike. The route must be "address/prefix"; without a slash
    /// parts[1] is missing and the index throws.
    /// </summary>
    public void AddSiteRoute(long siteId, string routeIp4)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var parts = routeIp4.Split('/');
            Log.Debug($"Adding route {routeIp4} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, parts[0], parts[1], siteId);
        }
    }

    /// <summary>
    /// Same split and rule as AddSiteRoute, but registers a route excluded from the site.
    /// </summary>
    public void AddSiteExcludedRoute(long siteId, string routeIp4)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var parts = routeIp4.Split('/');
            Log.Debug($"Adding Excluded route {routeIp4} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, parts[0], parts[1], siteId);
        }
    }

    /// <summary>
    /// Reverses AddSiteRoute with the same "address/prefix" split.
    /// </summary>
    public void RemoveSiteRoute(long siteId, string routeIp4)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var parts = routeIp4.Split('/');
            Log.Debug($"Removing route {routeIp4} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, parts[0], parts[1], siteId);
        }
    }

    /// <summary>
    /// Reverses AddSiteExcludedRoute with the same split.
    /// </summary>
    public void RemoveSiteExcludedRoute(long siteId, string routeIp4)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var parts = routeIp4.Split('/');
            Log.Debug($"Removing Excluded route {routeIp4} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, parts[0], parts[1], siteId);
        }
    }

    /// <summary>
    /// Blocks in the native run loop until sdp_proxy_stop; the finalizer reads the running flag to
    /// decide whether to stop and join, and a nonzero result is logged as an abort.
    /// </summary>
    private void SdpProxyLoop()
    {
        _proxyRunning = true;
        if (_proxyPtr != IntPtr.Zero && SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
        {
            Log.Error(_debugName.CreateCallerLog("SdpProxy Aborted!"));
        }
        _proxyRunning = false;
    }
}
