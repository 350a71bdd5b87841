/*
 * Network helpers for tests: choosing a free loopback port, opening a socket connection to a local
 * program, and a one-shot TCP server that reads one request head and replays fixed replies.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Ssl;

namespace SdpClient.Tests;

public static class TestPorts
{
    public static int Free()
    {
        // Port 0 lets the system choose. The listener stops at once, so the number can be handed
        // to another program.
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

    /// <summary>Accepts one connection on a free port, reads the request head, then writes each reply 200 ms apart.</summary>
    public static Task ServeOnce(out int port, params byte[][] replies)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The port is set and the listener is already started before the task runs, so a caller
        // can connect at once.
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        return Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            var buffer = new byte[4096];
            var request = "";
            while (!request.Contains("\r\n\r\n")) request += Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer));
            foreach (var reply in replies)
            {
                stream.Write(reply);
                // Pauses 200 ms after each reply, the last one included, before the listener
                // stops.
                Thread.Sleep(200);
            }
            listener.Stop();
        });
    }
}
