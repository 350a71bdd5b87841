/*
 * Runs whole client processes against the StandIns fixture through two front ends. One is headless
 * mode, driven by newline-delimited JSON-RPC lines over TCP. The other is UI mode, driven over a
 * websocket JSON-RPC link that receives setModel pushes. The tests configure a profile, wait for
 * the connected state and its sites, answer a remedy reason, persist a setting and log out. They
 * also check that the UI refuses calls from a second connection, without a pending login, or for
 * an unknown action.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Shared.Base.Stream;
using Shared.Communication.Rpc.Factory;
using Shared.Websocket;
using StreamJsonRpc;

namespace SdpClient.Tests.Program;

public class ProgramTests : IClassFixture<StandIns>
{
    private readonly StandIns _standIns;

    public ProgramTests(StandIns standIns)
    {
        _standIns = standIns;
    }

    /// <summary>
    /// Writes a raw JSON-RPC 2.0 request on one line with a fixed id of 1 and returns the next line
    /// read as the reply. Parameters are inserted as JSON text unchanged, so callers pass
    /// already-serialized objects.
    /// </summary>
    private static JsonElement Call(TextLineStreamToMessageCommunication connection, string method, string parameters)
    {
        connection.SendMessage($"{{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"{method}\",\"params\":{parameters}}}\n");
        return JsonDocument.Parse(connection.ReadMessage()).RootElement;
    }

    private static string Status(TextLineStreamToMessageCommunication connection) =>
        Call(connection, "get-status", "{}").GetProperty("result").GetProperty("status").GetString();

    /// <summary>
    /// Polls every 500 ms for up to 60 seconds and returns the last value even if the condition was
    /// never met, so callers assert on the result themselves.
    /// </summary>
    private static T WaitFor<T>(Func<T> poll, Func<T, bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        var value = poll();
        while (!done(value) && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(500);
            value = poll();
        }
        return value;
    }

    [Fact]
    public void HeadlessClientConfiguredBySendConfigConnectsItsSites()
    {
        using var client = _standIns.StartClient("headless", out var port);
        var connection = new TextLineStreamToMessageCommunication(TestPorts.Connect(port, "headless-test"));
        // A headless client with no profile reports that it is waiting for configuration.
        Assert.Equal("Waiting for configuration", Status(connection));

        var configured = Call(connection, "send-config",
            $"{{\"profileLink\":\"{_standIns.Controller.ProfileLink}\",\"username\":\"alice\",\"password\":\"alice-password\"}}");
        Assert.True(configured.GetProperty("result").GetProperty("success").GetBoolean());

        var status = WaitFor(() => Call(connection, "get-status", "{\"showDetails\":true}").GetProperty("result"),
            result => result.GetProperty("status").GetString() == "Connected");
        Assert.Equal("Connected", status.GetProperty("status").GetString());
        Assert.Equal(new[] { "Site A", "Site B" },
            status.GetProperty("siteDetails").EnumerateArray().Select(site => site.GetProperty("name").GetString()).OrderBy(name => name));
        Assert.True(Call(connection, "logout", "{}").TryGetProperty("result", out _));
        // After logout the headless client is expected to come back to Connected with the stored
        // configuration; only remove-config returns it to waiting.
        Assert.Equal("Connected", WaitFor(() => Status(connection), result => result == "Connected"));
        Assert.True(Call(connection, "remove-config", "{}").GetProperty("result").GetProperty("success").GetBoolean());
        Assert.Equal("Waiting for configuration", WaitFor(() => Status(connection), result => result == "Waiting for configuration"));

        // The second configuration logs in by certificate. The send-config path names the
        // controller's carol.p12, while the data folder's certificates directory holds a
        // same-named file from an unrelated self-made CA. Reaching Connected with only Site A ties
        // the session to the certificate profile.
        var certificateLink = File.ReadAllText(Path.Combine(_standIns.Controller.Process.DataFolder, "profile-link-certificate.txt")).Trim();
        var carol = Path.Combine(_standIns.Controller.Process.DataFolder, "carol.p12");
        using var foreignCarol = TestCertificates.CreateCa("carol");
        Directory.CreateDirectory(Path.Combine(client.DataFolder, "certificates"));
        File.WriteAllBytes(Path.Combine(client.DataFolder, "certificates", "carol.p12"), foreignCarol.Export(X509ContentType.Pkcs12));
        Assert.True(Call(connection, "send-config", $"{{\"profileLink\":\"{certificateLink}\",\"authenticationCertificatePath\":\"{carol}\"}}")
            .GetProperty("result").GetProperty("success").GetBoolean());
        status = WaitFor(() => Call(connection, "get-status", "{\"showDetails\":true}").GetProperty("result"),
            result => result.GetProperty("status").GetString() == "Connected" && result.GetProperty("siteDetails").GetArrayLength() == 1);
        Assert.Equal("Site A", status.GetProperty("siteDetails").EnumerateArray().Single().GetProperty("name").GetString());
    }

    [Fact]
    public void SendConfigRefusesABadLinkAndAMissingCertificateFile()
    {
        using var client = _standIns.StartClient("headless", out var port);
        var connection = new TextLineStreamToMessageCommunication(TestPorts.Connect(port, "headless-test"));

        // A host-less link and a missing certificate file must both fail, with every result
        // reporting failure and one naming the missing path.
        var results = Call(connection, "send-config",
                "{\"profileLink\":\"sdp:///no-host\",\"authenticationCertificatePath\":\"/nonexistent/user.p12\"}")
            .GetProperty("result");
        Assert.False(results.GetProperty("success").GetBoolean());
        var responses = results.GetProperty("results").EnumerateArray().ToList();
        Assert.All(responses, response => Assert.False(response.GetProperty("success").GetBoolean()));
        Assert.Contains(responses, response => response.GetProperty("response").GetString()!.Contains("/nonexistent/user.p12"));
    }

    /// <summary>
    /// RPC target for the UI connection; setModel pushes queue up here for Next to drain.
    /// </summary>
    public class Ui
    {
        public readonly BlockingCollection<JsonElement> Models = new();

        [JsonRpcMethod("setModel", UseSingleObjectParameterDeserialization = true)]
        public void SetModel(JsonElement model) => Models.Add(model);
    }

    private sealed class UiConnection : IDisposable
    {
        private readonly WebsocketClientConnection _websocket;
        private readonly JsonRpc _rpc;
        private readonly Ui _ui = new();

        public UiConnection(int port)
        {
            _websocket = new WebsocketClientConnection(TestPorts.Connect(port, "ui-test"), "ui");
            _websocket.ConnectWebsocket(new Uri($"ws://127.0.0.1:{port}/"));
            _rpc = JsonRpcFactory.CreateJsonRpc(_websocket, "ui", _ui);
            _rpc.StartListening();
        }

        /// <summary>
        /// A missing parameter object becomes an empty one, and the wait is bounded at 60 seconds
        /// so a stalled reply fails instead of hanging.
        /// </summary>
        public JsonElement Call(string method, object parameters = null) =>
            _rpc.InvokeWithParameterObjectAsync<JsonElement>(method, parameters ?? new { }).WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();

        /// <summary>
        /// Expects the call to fail with a JSON-RPC error and returns that error's code.
        /// </summary>
        public int ErrorCode(string method, object parameters) =>
            Assert.Throws<RemoteInvocationException>(() => Call(method, parameters)).ErrorCode;

        /// <summary>
        /// Takes models in one-second slices until one matches or 60 seconds pass; non-matching
        /// models are discarded.
        /// </summary>
        public JsonElement Next(Func<JsonElement, bool> wanted)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline)
            {
                if (_ui.Models.TryTake(out var model, TimeSpan.FromSeconds(1)) && wanted(model)) return model;
            }
            throw new TimeoutException("no such setModel");
        }

        public JsonElement NextView(string view) => Next(model => model.GetProperty("view").GetString() == view);

        public void Dispose()
        {
            _rpc.Dispose();
            _websocket.Dispose();
        }
    }

    /// <summary>
    /// Yields the user actions of type reason from a model, or none when viewData has no
    /// userActions.
    /// </summary>
    private static IEnumerable<JsonElement> ReasonActions(JsonElement model) =>
        model.GetProperty("viewData").TryGetProperty("userActions", out var actions)
            ? actions.EnumerateArray().Where(action => action.GetProperty("type").GetString() == "reason")
            : [];

    [Fact]
    public void UiDrivenClientConnectsAnswersARemedyKeepsASettingAndLogsOut()
    {
        using var client = _standIns.StartClient("", out var port);
        using var ui = new UiConnection(port);
        // Marks the controller's output position so the later wait only matches lines written
        // after this login.
        var controllerOutput = _standIns.Controller.Process.OutputMark;

        ui.Call("ready", new { autoLogin = false });
        ui.Call("setMimeUrl", new { url = _standIns.Controller.ProfileLink, autoLogin = false });
        ui.NextView("login");
        ui.Call("loginCredentials", new { username = "alice", password = "alice-password" });
        var connected = ui.NextView("connected");
        Assert.Equal(new[] { "Site A", "Site B" }, connected.GetProperty("viewData").GetProperty("sites").EnumerateArray()
            .Where(site => site.GetProperty("connected").GetBoolean()).Select(site => site.GetProperty("name").GetString()).Order());
        Assert.Equal(new[] { "Site A", "Site B" }, ui.Call("getEntitlements").EnumerateArray()
            .Select(entitlement => entitlement.GetProperty("site").GetString()).Order());
        // The controller must log alice's device claims with a compliant compliance value.
        _standIns.Controller.Process.WaitForOutput(controllerOutput, "Device claims of alice", "\"compliance\":\"compliant\"");

        // Vpnd raises a reason request for Site A, which the UI has to show as a reason action
        // carrying that question.
        _standIns.Vpnd.Send("reason Site A because Why do you need Site A?");
        var reason = ReasonActions(ui.Next(model => ReasonActions(model).Any())).Single();
        Assert.Equal("Why do you need Site A?", reason.GetProperty("message").GetString());
        Assert.True(ui.Call("respondReason", new { id = reason.GetProperty("id").GetString(), reason = "maintenance" }).GetBoolean());
        // Waits until the answered reason action reports success.
        ui.Next(model => ReasonActions(model).Any(action => action.GetProperty("success").GetBoolean()));

        // The setting is persisted to settings.json in the client's data folder under
        // KeepCredentials.
        ui.Call("setKeepCredentials", new { enabled = true });
        using (var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(client.DataFolder, "settings.json"))))
        {
            Assert.True(settings.RootElement.GetProperty("KeepCredentials").GetBoolean());
        }

        ui.Call("logout");
        ui.NextView("login");
    }

    [Fact]
    public void UiCallsAreRefusedOffTheMainConnectionWithoutAPendingLoginAndForAnUnknownAction()
    {
        using var client = _standIns.StartClient("", out var port);
        using var main = new UiConnection(port);
        main.Call("ready", new { autoLogin = false });
        // The second connection opens after main has already sent ready.
        using var second = new UiConnection(port);

        var credentials = new { username = "alice", password = "alice-password" };
        // -10 comes from the second connection and -2 from main before any profile has been set.
        // -3 comes from a reason id that names no action.
        Assert.Equal(-10, second.ErrorCode("loginCredentials", credentials));
        Assert.Equal(-2, main.ErrorCode("loginCredentials", credentials));
        Assert.Equal(-3, main.ErrorCode("respondReason", new { id = "no-such-action", reason = "maintenance" }));
    }
}
