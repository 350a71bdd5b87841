// Stand-in for vpnd (the VPN driver daemon) and the gateways behind it, written from the client's callers:
// a websocket server on 127.0.0.1:<port>, one JSON-RPC 2.0 message per text message; stdin drives the gateways;
// with --tunnels <controller data folder> the gateways also accept the proxy (Lite) client's tunnels (Tunnels.cs).
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Ssl.Server;
using Shared.Websocket.Server;
using Vpnd;

var port = 5600;
string tunnelsFrom = null;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    if (args[i] == "--tunnels") tunnelsFrom = args[i + 1];
}

var tunnels = tunnelsFrom == null ? null : new Tunnels(tunnelsFrom);

VpndSession current = null;
using var listener = new TcpSocketListener(port, "vpnd", quitOnConnectionLost: false);
listener.OnConnectionOpen += communication => _ = Task.Run(() =>
{
    var websocket = new WebsocketServerConnection(communication, "vpnd");
    websocket.Start();
    var session = new VpndSession();
    session.Rpc = JsonRpcFactory.CreateJsonRpc(websocket, "vpnd", session);
    session.Rpc.Disconnected += (_, e) => Log.Info($"client disconnected: {e.Description}");
    session.Rpc.StartListening();
    current = session;
    Log.Info("client connected");
    _ = session.Rpc.NotifyAsync("hello");
});
listener.Start();
Log.Info($"vpnd stand-in listening on 127.0.0.1:{port}; gateway commands on stdin (see README.md)");

while (Console.ReadLine() is { } line)
{
    if (tunnels?.Command(line.Trim()) == true) continue;
    if (current == null) Log.Warn("no client connected");
    else current.Command(line.Trim());
}

// Without stdin (e.g. started in the background) keep serving.
await Task.Delay(Timeout.Infinite);
