using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Ssl.Server;
using Shared.Websocket.Server;

namespace Shared.Client.App;

public class WebsocketServiceListener : IServiceListener
{
    private readonly TcpSocketListener _listener;
    private readonly LiveAppHandler _liveAppHandler;

    public WebsocketServiceListener(int port, EmpowerLiveAppFactory empowerLiveAppFactory)
    {
        _listener = new TcpSocketListener(port, "UI", false);
        _listener.OnConnectionOpen += HandleConnectionOpen;
        _liveAppHandler = new LiveAppHandler(empowerLiveAppFactory, App.DefaultQuitOnConnectionLost, () => OnShutdown?.Invoke());
    }

    public event Action OnShutdown;

    public void Start() => _listener.Start();

    public void Dispose() => Dispose(true);

    public void Dispose(bool killConnections)
    {
        _listener.Dispose();
        _liveAppHandler.Dispose(killConnections);
    }

    private void HandleConnectionOpen(ICommunication communication)
    {
        Task.Run(() =>
        {
            try
            {
                var connection = new WebsocketServerConnection(communication, "UI");
                connection.Start();
                _liveAppHandler.CreateLiveApp(connection);
            }
            catch (IOException e)
            {
                Log.Warn($"UI connection failed: {e.Message}");
                communication.Dispose();
            }
        });
    }
}

public class WebsocketServiceListenerFactory : IServiceListenerFactory
{
    private readonly int _port;
    private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;

    public WebsocketServiceListenerFactory(int port, EmpowerLiveAppFactory empowerLiveAppFactory)
    {
        _port = port;
        _empowerLiveAppFactory = empowerLiveAppFactory;
    }

    public IServiceListener CreateServiceListener() => new WebsocketServiceListener(_port, _empowerLiveAppFactory);
}
