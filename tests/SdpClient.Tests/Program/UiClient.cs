/*
 * Runs the client program as a child process and drives it over its UI websocket with JSON-RPC,
 * the way a UI would. The program pushes each view model by calling setModel, and this class
 * queues them. Tests call UI methods through Call and block in WaitForModel until a queued model
 * meets their condition. Login makes the setup calls in order: ready, then setMimeUrl, then a wait
 * for the login view, then loginCredentials. Dispose closes the RPC, the websocket and the
 * process, in that order.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Shared.Communication.Rpc.Factory;
using Shared.Websocket;
using StreamJsonRpc;

namespace SdpClient.Tests.Program;

/// <summary>The UI-driven client program, driven over its websocket as a UI does.</summary>
public sealed class UiClient : IDisposable
{
    private readonly StandIn _process;
    private readonly WebsocketClientConnection _websocket;
    private readonly JsonRpc _rpc;
    /// <summary>
    /// Holds models pushed through setModel in arrival order. WaitForModel takes them one by one,
    /// and a model that fails its condition is dropped, not put back.
    /// </summary>
    private readonly BlockingCollection<JsonElement> _models = new();

    public UiClient(StandIns standIns)
    {
        // Passes an empty mode, and the client is pointed at the port of the shared Vpnd process.
        _process = standIns.StartClient("", out var port);
        _websocket = new WebsocketClientConnection(TestPorts.Connect(port, "ui-test"), "ui");
        _websocket.ConnectWebsocket(new Uri($"ws://127.0.0.1:{port}/"));
        // Passing this as the RPC target exposes SetModel to the program; listening starts only
        // once the target is in place.
        _rpc = JsonRpcFactory.CreateJsonRpc(_websocket, "ui", this);
        _rpc.StartListening();
    }

    public string DataFolder => _process.DataFolder;

    [JsonRpcMethod("setModel", UseSingleObjectParameterDeserialization = true)]
    public void SetModel(JsonElement model) => _models.Add(model);

    /// <summary>
    /// Blocks for the answer; an RPC error surfaces as an AggregateException from Result.
    /// </summary>
    public JsonElement Call(string method, object parameters) =>
        _rpc.InvokeWithParameterObjectAsync<JsonElement>(method, parameters).Result;

    /// <summary>Logs in from the setup view and waits for the connected view (one that also meets <paramref name="connected"/>).</summary>
    public JsonElement Login(string profileLink, string username, string password, Func<JsonElement, bool> connected = null)
    {
        // Invoked without a result type, so only completion is awaited.
        _rpc.InvokeWithParameterObjectAsync("ready", new { autoLogin = false }).Wait();
        Call("setMimeUrl", new { url = profileLink, autoLogin = false });
        // Any models that arrive before the login view, such as the setup view, are taken and
        // discarded here.
        WaitForModel(model => View(model) == "login");
        Call("loginCredentials", new { username, password });
        return WaitForModel(model => View(model) == "connected" && (connected == null || connected(model)));
    }

    public JsonElement WaitForModel(Func<JsonElement, bool> done, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            // Waiting in 200 ms slices means the deadline is checked again even when no model
            // arrives.
            if (_models.TryTake(out var model, TimeSpan.FromMilliseconds(200)) && done(model)) return model;
        }
        // Assert.Fail throws, so the return below is never reached.
        Assert.Fail("no setModel as awaited");
        return default;
    }

    /// <summary>Waits for a connected view that shows a user action of the type, and returns that action.</summary>
    public JsonElement WaitForUserAction(string type, Func<JsonElement, bool> done = null)
    {
        JsonElement found = default;
        // Any stops at the first matching action. When a model is accepted, found therefore holds
        // that action; on a rejected model it is overwritten while the next model is checked.
        WaitForModel(model => View(model) == "connected" && UserActions(model).Any(action =>
        {
            found = action;
            return action.GetProperty("type").GetString() == type && (done == null || done(action));
        }));
        return found;
    }

    public static string View(JsonElement model) => model.GetProperty("view").GetString();

    /// <summary>
    /// Yields nothing when viewData is missing or not an object, or when userActions is missing or
    /// not an array, so views without actions never throw here.
    /// </summary>
    public static IEnumerable<JsonElement> UserActions(JsonElement model) =>
        model.TryGetProperty("viewData", out var data) && data.ValueKind == JsonValueKind.Object &&
        data.TryGetProperty("userActions", out var actions) && actions.ValueKind == JsonValueKind.Array
            ? actions.EnumerateArray()
            : [];

    public string Log()
    {
        // Shared read, write and delete access lets the log be read while the running client still
        // has it open.
        using var log = new FileStream(Path.Combine(DataFolder, "client.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(log).ReadToEnd();
    }

    public void Dispose()
    {
        _rpc.Dispose();
        _websocket.Dispose();
        _process.Dispose();
    }
}
