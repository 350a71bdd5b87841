/*
 * Accepts TCP connections on the configured port of the loopback address only.
 */
using System.Net;
using System.Net.Sockets;

namespace Shared.Ssl.Server
{
    public class TcpSocketListener : SocketListener
    {
        private readonly int _port;

        public TcpSocketListener(int port, string name, bool quitOnConnectionLost = true) : base(name, quitOnConnectionLost)
        {
            _port = port;
        }

        protected override Socket CreateListenerSocket()
        {        
            var listener = new Socket(SocketType.Stream, ProtocolType.Tcp);
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);

            // Binding to IPAddress.Loopback keeps the port unreachable from other machines; the
            // base class calls Listen afterwards.
            listener.Bind(new IPEndPoint(IPAddress.Loopback, _port));
            return listener;
        }
    }
}
