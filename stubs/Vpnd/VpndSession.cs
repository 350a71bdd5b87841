// Stand-in for vpnd (the VPN driver daemon): the JSON-RPC methods the client calls, written from the client's
// callers (VpnDriverCommunication, VpnDriverRpcService, VpnDriverControlChannel, VpnDriver).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Shared.Debug;
using StreamJsonRpc;

namespace Vpnd;

/// <summary>Per-site entry of the `status` notification (members as the client's SiteStatus users read them).</summary>
public record SiteStatusRecord(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("gatewayId")] string GatewayId,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("ip")] string Ip,
    [property: JsonPropertyName("vpnErrorCode")] int VpnErrorCode);

/// <summary>Parameters of the vpnd -> client `send-to` notification (VpnSendToContract).</summary>
public record SendToRecord(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("site-id")] string SiteId,
    [property: JsonPropertyName("message")] JsonNode Message);

/// <summary>One client connection to the stand-in.</summary>
public class VpndSession
{
    private const int IllegalParameter = 100; // VpnErrorCode
    private readonly object _lock = new();
    private readonly Dictionary<string, Gateway> _sites = new();
    private string _configId = "staticid", _ip4, _ip6;
    private int _nextId;
    private DateTime _lastTraffic = DateTime.UtcNow;
    private Timer _idleReports;
    public JsonRpc Rpc { get; set; }

    [JsonRpcMethod("hello")]
    public void Hello()
    {
        Log.Info("hello from client");
        lock (_lock) if (_sites.Count > 0) SendStatus();
    }

    [JsonRpcMethod("setloglevel")]
    public int SetLogLevel(string level)
    {
        if (!Enum.TryParse<LogLevel>(level, true, out var parsed))
        {
            throw new LocalRpcException($"Unknown log level '{level}'") { ErrorCode = IllegalParameter };
        }

        Log.Info($"setloglevel {parsed}");
        Log.Level = parsed;
        return 0;
    }

    [JsonRpcMethod("deploy", UseSingleObjectParameterDeserialization = true)]
    public int Deploy(JsonElement config)
    {
        Log.Info($"deploy {config.GetRawText()}");
        var sites = Gateway.Member(config, "sites");
        if (sites is not { ValueKind: JsonValueKind.Array })
        {
            throw new LocalRpcException("deploy: no 'sites' array") { ErrorCode = IllegalParameter };
        }

        lock (_lock)
        {
            _configId = Gateway.Member(config, "id")?.ToString() ?? _configId;
            var deployed = new Dictionary<string, Gateway>();
            foreach (var site in sites.Value.EnumerateArray())
            {
                var name = Text(site, "name", "siteName", "id");
                var gateways = Gateway.Member(site, "gateways");
                if (name == null || gateways is not { ValueKind: JsonValueKind.Array } || gateways.Value.GetArrayLength() == 0)
                {
                    throw new LocalRpcException($"deploy: site without name or gateways: {site.GetRawText()}") { ErrorCode = IllegalParameter };
                }

                // The gateway with the highest weight answers; a site keeps its session if its gateway is unchanged.
                var gateway = gateways.Value.EnumerateArray().OrderByDescending(g => Gateway.Member(g, "weight")?.GetInt32() ?? 0).First();
                var gatewayId = Text(gateway, "id", "name");
                _sites.TryGetValue(name, out var old);
                deployed[name] = old != null && old.GatewayId == gatewayId ? old : new Gateway
                {
                    SiteName = name, SiteId = Text(site, "siteId", "id", "short-name") ?? name, GatewayId = gatewayId,
                    Host = Text(gateway, "address", "host", "hostname")
                };
            }

            foreach (var removed in _sites.Keys.Except(deployed.Keys)) Log.Info($"site '{removed}' removed");
            _sites.Clear();
            foreach (var (name, gateway) in deployed) _sites[name] = gateway;
            _ip4 = sites.Value.EnumerateArray().Select(s => Text(s, "allocatedIpv4", "ip4")).FirstOrDefault(ip => ip != null);
            _ip6 = sites.Value.EnumerateArray().Select(s => Text(s, "allocatedIpv6", "ip6")).FirstOrDefault(ip => ip != null);
            _lastTraffic = DateTime.UtcNow;
            _idleReports ??= new Timer(_ => ReportNetworkIdle(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
            SendStatus();
        }

        return 0;
    }

    [JsonRpcMethod("undeploy")]
    public void Undeploy()
    {
        Log.Info("undeploy");
        lock (_lock)
        {
            foreach (var site in _sites.Values) site.State = "disconnected";
            SendStatus();
            _sites.Clear();
            _ip4 = _ip6 = null;
        }
    }

    [JsonRpcMethod("disconnect", UseSingleObjectParameterDeserialization = true)]
    public void Disconnect(JsonElement gateway)
    {
        Log.Info($"disconnect {gateway.GetRawText()}");
        var siteId = Text(gateway, "site-id", "siteId");
        if (siteId == null)
        {
            Log.Warn("disconnect without site-id; nothing dropped");
            return;
        }

        Drop(siteId, Text(gateway, "gw-id", "gatewayId"));
    }

    /// <summary>Drops a site's gateway connection: reports it disconnected, then connected again without a session.</summary>
    public void Drop(string siteId, string gatewayId = null)
    {
        lock (_lock)
        {
            var site = Find(siteId);
            if (site == null || gatewayId != null && gatewayId != site.GatewayId)
            {
                Log.Warn($"drop: no gateway '{gatewayId}' on site '{siteId}'");
                return;
            }

            site.State = "disconnected";
            site.ClaimsTokenId = site.EntitlementTokenId = null;
            SendStatus();
            site.State = "connected";
            SendStatus();
        }
    }

    [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
    public void SendTo(JsonElement contract)
    {
        var siteId = Text(contract, "site-id", "siteId");
        var message = Gateway.Member(contract, "message");
        Log.Debug($"send-to '{siteId}': {message?.GetRawText()}");
        lock (_lock)
        {
            _lastTraffic = DateTime.UtcNow;
            var site = Find(siteId);
            if (site == null || site.State == "disconnected" || message == null)
            {
                Log.Warn($"send-to: no connected site '{siteId}'");
                _ = Rpc.NotifyAsync("send-to-error", Text(contract, "id") ?? _configId, siteId);
                return;
            }

            var before = site.State;
            var reply = site.Handle(message.Value.ValueKind == JsonValueKind.String
                ? JsonDocument.Parse(message.Value.GetString()!).RootElement
                : message.Value);
            if (reply != null) SendToClient(site, reply);
            if (site.State != before) SendStatus();
        }
    }

    [JsonRpcMethod("log-extra-info")]
    public int LogExtraInfo()
    {
        lock (_lock)
        {
            var info = $"config '{_configId}', ip4 {_ip4 ?? "-"}, ip6 {_ip6 ?? "-"}, sites: " +
                       string.Join(", ", _sites.Values.Select(s => $"{s.SiteName}={s.State} via {s.GatewayId} ({s.Host})"));
            Log.Info($"log-extra-info: {info}");
            _ = Rpc.NotifyAsync("log", info);
        }

        return 0;
    }

    /// <summary>A stdin command for a site's gateway, e.g. `display-message site1 hello`.</summary>
    public void Command(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        lock (_lock)
        {
            if (words[0] == "sites")
            {
                foreach (var s in _sites.Values) Log.Info($"{s.SiteName}: {s.State} via {s.GatewayId} ({s.Host}), claims '{s.ClaimsTokenId}'");
                return;
            }

            var siteEnd = Gateway.SiteEnd(words, site => Find(site) != null);
            var site = siteEnd > 0 ? Find(string.Join(' ', words[1..siteEnd])) : null;
            if (site == null)
            {
                Log.Warn($"unknown command or site: '{line}'");
                return;
            }

            if (words[0] == "drop")
            {
                _ = Rpc.NotifyAsync("send-to-error", _configId, site.SiteName);
                Drop(site.SiteName);
                return;
            }

            var before = site.State;
            var message = site.Command(words[0], words[siteEnd..], ref _nextId);
            if (message == null)
            {
                Log.Warn($"bad command: '{line}' (see README.md)");
                return;
            }

            SendToClient(site, message);
            if (site.State != before) SendStatus();
        }
    }

    private void SendToClient(Gateway site, JsonObject message)
    {
        Log.Debug($"send-to client '{site.SiteName}': {message.ToJsonString()}");
        _ = Rpc.NotifyWithParameterObjectAsync("send-to", new SendToRecord(_configId, site.SiteName, message));
    }

    /// <summary>Tells the client how long the network to the deployed sites (here: the control channel) has been idle.</summary>
    private void ReportNetworkIdle()
    {
        lock (_lock)
        {
            if (_sites.Count == 0 || Rpc.IsDisposed) return;
            var secondsIdle = (uint)(DateTime.UtcNow - _lastTraffic).TotalSeconds;
            Log.Debug($"network-idle-status {secondsIdle}");
            _ = Rpc.NotifyAsync("network-idle-status", secondsIdle);
        }
    }

    private void SendStatus()
    {
        var sites = _sites.Values.ToDictionary(s => s.SiteName, s => s.State == "disconnected"
            ? new SiteStatusRecord(s.State, null, null, null, 0)
            : new SiteStatusRecord(s.State, s.GatewayId, s.Host, "127.0.0.1", 0));
        Log.Info($"status: {JsonSerializer.Serialize(sites)}");
        _ = Rpc.NotifyWithParameterObjectAsync("status", new { id = _configId, sites, ip4 = _ip4, ip6 = _ip6 });
    }

    private Gateway Find(string siteId) =>
        siteId == null ? null : _sites.Values.FirstOrDefault(s => s.SiteName == siteId || s.SiteId == siteId);

    private static string Text(JsonElement element, params string[] names) =>
        names.Select(n => Gateway.Member(element, n)).FirstOrDefault(v => v is { ValueKind: JsonValueKind.String or JsonValueKind.Number })?.ToString();
}
