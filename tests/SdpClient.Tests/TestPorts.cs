using System.Net;
using System.Net.Sockets;
using Shared.Ssl;

namespace SdpClient.Tests;

public static class TestPorts
{
    public static int Free()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static SocketCommunication Connect(int port, string name)
    {
        var communication = new SocketCommunication(new Uri($"tcp://127.0.0.1:{port}"), 5, name);
        communication.Connect();
        return communication;
    }
}
