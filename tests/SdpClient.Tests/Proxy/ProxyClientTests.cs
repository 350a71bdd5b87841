/*
 * Tests the client in proxy mode end to end against ProxyStandIns, counting gateway output lines
 * such as "[Site A] logged in". It also tests ProxyVpnDevice and VpnProxySite directly in process.
 * The end-to-end tests start a client process, log in over its UI websocket through
 * LogInAndWaitForConnected, then poll with WaitUntil for gateway lines, the served PAC script or
 * files in the data folder. The in-process tests build control packets by hand with Packet and
 * Fragment and check what the site raises through the device's control-channel events.
 */
using System.IO.Compression;
using System.Text;
using Shared.Communication.Rpc.Factory;
using Shared.Proxy;
using Shared.Vpn;
using Shared.Websocket;
using ProgramUi = SdpClient.Tests.Program.ProgramTests.Ui;

namespace SdpClient.Tests.Proxy;

public class ProxyClientTests : IClassFixture<ProxyStandIns>
{
    private const string SiteAId = "0f8c1a52-7b6e-4d1c-9a3b-5e2f4d6c8a01";
    private readonly ProxyStandIns _standIns;

    public ProxyClientTests(ProxyStandIns standIns)
    {
        _standIns = standIns;
    }

    /// <summary>
    /// Polls every 250 ms for up to 60 seconds and returns false instead of failing, so callers
    /// wrap it in Assert.True.
    /// </summary>
    private static bool WaitUntil(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            if (done()) return true;
            Thread.Sleep(250);
        }

        return false;
    }

    /// <summary>
    /// The websocket and the RPC live only inside this method. Any work that needs the open UI
    /// session goes in then, which receives the RPC and the Shows check.
    /// </summary>
    private void LogInAndWaitForConnected(int port, Action<StreamJsonRpc.JsonRpc, Func<string, bool>> then = null)
    {
        using var websocket = new WebsocketClientConnection(TestPorts.Connect(port, "ui-test"), "ui");
        websocket.ConnectWebsocket(new Uri($"ws://127.0.0.1:{port}/"));
        var ui = new ProgramUi();
        using var rpc = JsonRpcFactory.CreateJsonRpc(websocket, "ui", ui);
        rpc.StartListening();
        var seen = new List<string>();
        // Each call drains every queued model into seen. A text therefore matches if it appeared
        // in any model since the session began, not only in the latest one.
        bool Shows(string text)
        {
            while (ui.Models.TryTake(out var model)) seen.Add(model.GetRawText());
            return seen.Any(model => model.Contains(text));
        }

        rpc.InvokeWithParameterObjectAsync("ready", new { autoLogin = false }).Wait();
        // The profile link is cut from the controller's ready line.
        rpc.InvokeWithParameterObjectAsync<object>("setMimeUrl", new { url = _standIns.Controller.ProfileLink, autoLogin = false }).Wait();
        Assert.True(WaitUntil(() => Shows("\"view\":\"login\"")));
        rpc.InvokeWithParameterObjectAsync<object>("loginCredentials", new { username = "alice", password = "alice-password" }).Wait();
        Assert.True(WaitUntil(() => Shows("\"view\":\"connected\"")));
        then?.Invoke(rpc, Shows);
    }

    /// <summary>
    /// Probes ten ports, 3198 through 3207, and returns the first script that contains the route
    /// checked below. A failed request counts as no script, so null means none of these ports
    /// serves one.
    /// </summary>
    private static string ServedPacScript()
    {
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        foreach (var port in Enumerable.Range(3198, 10))
        {
            try
            {
                var script = http.GetStringAsync($"http://localhost:{port}/proxy.pac").Result;
                if (script.Contains("10.10.0.0")) return script;
            }
            catch (AggregateException)
            {
            }
        }

        return null;
    }

    [Fact]
    public void ProxyClientBringsItsSitesUpThroughTheTunnelsAndServesThePacScript()
    {
        // Gateway lines accumulate across the whole class fixture, so the count taken before the
        // client starts is the baseline.
        var loginsBefore = _standIns.Gateways.CountLines("[Site A] logged in");
        using var client = StandIn.Client("proxy", 0, out var port);

        LogInAndWaitForConnected(port, (rpc, _) =>
        {
            Assert.True(WaitUntil(() => _standIns.Gateways.CountLines("[Site A] logged in") > loginsBefore));
            Assert.True(_standIns.Gateways.CountLines("[Site A] PONG") > 0);
            Assert.True(WaitUntil(() => ServedPacScript() != null));
            Assert.Contains("PROXY 127.0.0.1:3128", ServedPacScript());

            // After logout the PAC script has to disappear, and it has to come back after the next
            // login.
            rpc.InvokeAsync<object>("logout").Wait();
            Assert.True(WaitUntil(() => ServedPacScript() == null));
            // An attempt counts only when the RPC call completes successfully. ContinueWith
            // swallows a faulted attempt, and WaitUntil then tries again.
            Assert.True(WaitUntil(() => rpc.InvokeWithParameterObjectAsync<object>("loginCredentials",
                new { username = "alice", password = "alice-password" }).ContinueWith(login => login.IsCompletedSuccessfully).Result));
            Assert.True(WaitUntil(() => ServedPacScript() != null));
        });

        // Runs after the UI session has closed: port 3198 still serves the script and port 3199
        // does not answer.
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        Assert.Contains("PROXY 127.0.0.1:3128", http.GetStringAsync("http://localhost:3198/proxy.pac").Result);
        Assert.ThrowsAny<Exception>(() => http.GetStringAsync("http://localhost:3199/proxy.pac").Result);
    }

    [Fact]
    public void AClosedTunnelIsReconnectedAndLoggedInAgain()
    {
        using var client = StandIn.Client("proxy", 0, out var port);
        LogInAndWaitForConnected(port);
        Assert.True(WaitUntil(() => _standIns.Gateways.CountLines("[Site A] logged in") > 0));
        // The baseline is taken after the first login, so only a new login caused by the drop
        // raises the count.
        var logins = _standIns.Gateways.CountLines("[Site A] logged in");

        // Sent as a line on the gateway process's standard input.
        _standIns.Gateways.Send($"drop {SiteAId}");

        Assert.True(WaitUntil(() => _standIns.Gateways.CountLines("[Site A] logged in") > logins));
        // At least two tunnel-opened lines are expected: the first tunnel and the reopened one.
        Assert.True(_standIns.Gateways.CountLines("[Site A] tunnel opened") >= 2);
    }

    [Fact]
    public void ProxyClientDownloadsTheUpdateOffersItAndStartsItWhenTheUserAgrees()
    {
        using var client = StandIn.Client("proxy", 0, out var port);
        // The installer path sits under update in the client's data folder; the test treats a
        // .started file beside it as proof of launch.
        var installer = Path.Combine(client.DataFolder, "update", "sdp-client-installer.sh");

        LogInAndWaitForConnected(port, (rpc, shows) =>
        {
            Assert.True(WaitUntil(() => shows("clientNewUpdate")));
            Assert.True(File.Exists(installer));
            rpc.InvokeWithParameterObjectAsync<object>("respondClientUpdate", new { id = "new-client-update" }).Wait();
        });

        Assert.True(WaitUntil(() => File.Exists(installer + ".started")));
    }

    /// <summary>
    /// Each test gets its own device on two freshly chosen loopback ports.
    /// </summary>
    private static ProxyVpnDevice Device() => new(null, "127.0.0.1", (ushort)TestPorts.Free(), (ushort)TestPorts.Free(), 1);

    [Fact]
    public void ADeploymentWithoutSitesReturnsAndAMessageToAnUnconnectedSiteIsAnError()
    {
        var device = Device();
        var errors = new List<string>();
        device.OnControlChannelErrorReceived += errors.Add;

        // Deploy runs on a worker thread with a 10 second limit, so a hang fails the test instead
        // of blocking it.
        Assert.True(Task.Run(() => device.Deploy("{\"Sites\":[]}", "", "")).Wait(TimeSpan.FromSeconds(10)));
        Assert.False(device.IsRedeploying);

        // No site was deployed, so the send has to raise the error event exactly once, with the
        // site id.
        device.SendToServer(new() { SiteId = "Site A", Message = System.Text.Json.JsonDocument.Parse(Message) });
        Assert.Equal(new[] { "Site A" }, errors);
    }

    private static (VpnProxySite Site, List<string> Messages) SiteWithControlChannel()
    {
        var device = Device();
        var messages = new List<string>();
        // Each received message is recorded as JSON text so it can be compared with Message.
        device.OnControlChannelMessageReceived += (_, message) => messages.Add(message!.ToJsonString());
        // The routes and gateways are empty; only the site's control-channel handling is
        // exercised.
        var site = new VpnProxySite(new VpnSite { Name = "Site A", Routes = new(), ExcludedRoutes = new(), Gateways = new() }, device);
        return (site, messages);
    }

    /// <summary>
    /// Layout is byte 250, the subtype, a two-byte big-endian payload length, then the payload. For
    /// a 300-byte payload the length bytes are 1 and 44.
    /// </summary>
    private static byte[] Packet(byte subtype, params byte[] payload) => [250, subtype, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload];

    /// <summary>
    /// Builds a subtype 8 packet whose payload is 7, 0, a four-byte big-endian count of bytes still
    /// to come, then the fragment data. The last fragment announces 0.
    /// </summary>
    private static byte[] Fragment(byte[] data, int remaining) =>
        Packet(8, [7, 0, (byte)(remaining >> 24), (byte)(remaining >> 16), (byte)(remaining >> 8), (byte)remaining, .. data]);

    private const string Message = "{\"jsonrpc\":\"2.0\",\"method\":\"display-message\",\"params\":{\"message\":\"hello\"}}";

    [Fact]
    public void FragmentsAreJoinedIntoOneControlChannelMessage()
    {
        var (site, messages) = SiteWithControlChannel();
        var json = Encoding.UTF8.GetBytes(Message);

        // The first fragment carries ten bytes and announces json.Length - 10 bytes to come. The
        // second carries the rest and announces 0, and exactly one joined message is expected.
        foreach (var packet in new[] { Fragment(json[..10], json.Length - 10), Fragment(json[10..], 0) })
        {
            site.HandleControlPacket(packet, packet.Length, true);
        }

        Assert.Equal(new[] { Message }, messages);
    }

    [Fact]
    public void CompressedPayloadsAreInflated()
    {
        var (site, messages) = SiteWithControlChannel();
        using var packed = new MemoryStream();
        // The zlib stream is closed before ToArray so its final block reaches packed; leaveOpen
        // keeps packed readable.
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true)) zlib.Write(Encoding.UTF8.GetBytes(Message));
        // Subtype 7 with a leading 2 before the compressed bytes; the site is expected to inflate
        // it back to Message.
        var packet = Packet(7, [2, .. packed.ToArray()]);

        site.HandleControlPacket(packet, packet.Length, true);

        Assert.Equal(new[] { Message }, messages);
    }
}
