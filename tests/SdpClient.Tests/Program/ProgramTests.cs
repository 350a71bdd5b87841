using System.Collections.Concurrent;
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

    private static JsonElement Call(TextLineStreamToMessageCommunication connection, string method, string parameters)
    {
        connection.SendMessage($"{{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"{method}\",\"params\":{parameters}}}\n");
        return JsonDocument.Parse(connection.ReadMessage()).RootElement;
    }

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

        var configured = Call(connection, "send-config",
            $"{{\"profileLink\":\"{_standIns.Controller.ProfileLink}\",\"username\":\"alice\",\"password\":\"alice-password\"}}");
        Assert.True(configured.GetProperty("result").GetProperty("success").GetBoolean());

        var status = WaitFor(() => Call(connection, "get-status", "{\"showDetails\":true}").GetProperty("result"),
            result => result.GetProperty("status").GetString() == "Connected");
        Assert.Equal("Connected", status.GetProperty("status").GetString());
        Assert.Equal(new[] { "Site A", "Site B" },
            status.GetProperty("siteDetails").EnumerateArray().Select(site => site.GetProperty("name").GetString()).OrderBy(name => name));
        Assert.True(Call(connection, "remove-config", "{}").GetProperty("result").GetProperty("success").GetBoolean());
    }

    [Fact]
    public void SendConfigRefusesABadLinkAndAMissingCertificateFile()
    {
        using var client = _standIns.StartClient("headless", out var port);
        var connection = new TextLineStreamToMessageCommunication(TestPorts.Connect(port, "headless-test"));

        var results = Call(connection, "send-config",
                "{\"profileLink\":\"sdp:///no-host\",\"authenticationCertificatePath\":\"/nonexistent/user.p12\"}")
            .GetProperty("result");
        Assert.False(results.GetProperty("success").GetBoolean());
        var responses = results.GetProperty("results").EnumerateArray().ToList();
        Assert.All(responses, response => Assert.False(response.GetProperty("success").GetBoolean()));
        Assert.Contains(responses, response => response.GetProperty("response").GetString()!.Contains("/nonexistent/user.p12"));
    }

    public class Ui
    {
        public readonly BlockingCollection<JsonElement> Models = new();

        [JsonRpcMethod("setModel", UseSingleObjectParameterDeserialization = true)]
        public void SetModel(JsonElement model) => Models.Add(model);
    }

    [Fact]
    public void UiDrivenClientReachesTheConnectedView()
    {
        using var client = _standIns.StartClient("", out var port);
        using var websocket = new WebsocketClientConnection(TestPorts.Connect(port, "ui-test"), "ui");
        websocket.ConnectWebsocket(new Uri($"ws://127.0.0.1:{port}/"));
        var ui = new Ui();
        using var rpc = JsonRpcFactory.CreateJsonRpc(websocket, "ui", ui);
        rpc.StartListening();

        rpc.InvokeWithParameterObjectAsync("ready", new { autoLogin = false }).Wait();
        rpc.InvokeWithParameterObjectAsync<object>("setMimeUrl", new { url = _standIns.Controller.ProfileLink, autoLogin = false }).Wait();
        WaitFor(() => ui.Models.Take(), model => model.GetProperty("view").GetString() == "login");
        rpc.InvokeWithParameterObjectAsync<object>("loginCredentials", new { username = "alice", password = "alice-password" }).Wait();

        var connected = WaitFor(() => ui.Models.Take(), model => model.GetProperty("view").GetString() == "connected");
        Assert.Equal("connected", connected.GetProperty("view").GetString());
    }
}
