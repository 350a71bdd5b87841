/*
 * Wraps a plain TCP Socket behind ICommunication with blocking and async send and read. An
 * instance either adopts an already connected socket, as the listener does for accepted
 * connections, or creates its own IPv4 socket for a URL and connects it through Connect with a
 * timeout. Any socket error or short transfer disposes the wrapper and surfaces as an IOException.
 * After that _socket is null, so every further call fails the connected check.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Ssl
{
    public class SocketCommunication : ICommunication
    {
        /// <summary>
        /// Upper bound on the bytes returned by a single read; larger messages arrive over several
        /// reads.
        /// </summary>
        private const int BufferSize = 16 * 1024;

        private readonly string _debugName;
        private readonly Uri _url;
        /// <summary>
        /// Held in milliseconds; the constructors that take a timeout receive seconds and multiply
        /// by 1000.
        /// </summary>
        private readonly int _timeout;

        private Socket _socket;
        
        public SocketCommunication(Socket socket, string debugName)
        {
            _socket = socket;
            _debugName = debugName;
        }

        public SocketCommunication(Socket socket, int? timeout, string debugName) : this(socket, debugName)
        {
            // A timeout of 5 gives 5000 ms; a null timeout carries through the multiplication and
            // falls back to 10000 ms.
            _timeout = timeout * 1000 ?? 10000;
        }

        public SocketCommunication(Uri url, int? timeout, string debugName)
        {
            _url = url;
            _timeout = timeout * 1000 ?? 10000;
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) {
                SendTimeout = _timeout
            };
            _debugName = debugName;
        }

        public void Connect(string ipAddress = null)
        {
            // An explicit address replaces the URL host, but the URL port is still used, so this
            // overload needs an instance built from a URL.
            Connect(new DnsEndPoint(ipAddress ?? _url.Host, _url.Port));
        }

        public void Connect(EndPoint endPoint)
        {
            if (_socket == null) {
                throw new IOException("No socket?");
            }

            if (_socket.Connected)
            {
                throw new InvalidOperationException("There is already existing handle.");
            }

            IAsyncResult connectAsyncResult;
            if (endPoint is DnsEndPoint dnsEndPoint) {
                connectAsyncResult = _socket.BeginConnect(dnsEndPoint.Host, dnsEndPoint.Port, null, null);
            } else {
                connectAsyncResult = _socket.BeginConnect(endPoint, null, null);
            }

            // Waits at most _timeout ms for the connect to finish. EndConnect is called only when
            // it finished, and a timeout is reported as a failure below.
            var connectCompleted = connectAsyncResult.AsyncWaitHandle.WaitOne(_timeout);
            try 
            {
                if (connectCompleted) _socket.EndConnect(connectAsyncResult);
            } 
            catch (SocketException e) {
                Log.Debug($"Connect [{_debugName}] Exception: " + e.Message);
                // A refused or failed connect disposes the socket, so this instance cannot retry.
                Dispose();
                throw new IOException("Connection failed.", e);
            }
            
            if (!connectCompleted)
            {
                Log.Debug($"Connect [{_debugName}]: Connection failed.");
                throw new IOException("Connection failed.");
            }
        }
        
        public void Dispose()
        {
            if (_socket != null)
            {
                try
                {
                    // Shutdown can throw on a socket that never connected; the empty catch lets
                    // Dispose still clear the field.
                    _socket.Shutdown(SocketShutdown.Both);
                    _socket.Close();
                }
                catch
                {
                }

                _socket = null;
            }
        }

        private void CheckConnected()
        {
            if (_socket == null || !_socket.Connected)
            {
                throw new IOException("Socket is not connected.");
            }
        }

        /// <summary>
        /// Disposes first and returns the exception so that callers can write throw
        /// ConnectionLost(...).
        /// </summary>
        private IOException ConnectionLost(string message)
        {
            Dispose();
            Log.Debug($"Send [{_debugName}]: Connection died. {message}");
            return new IOException("Connection lost.");
        } 
        
        public async Task SendAsync(Byte[] data)
        {
            CheckConnected();
            try
            {
                var octetsWritten = await _socket.SendAsync(new ArraySegment<byte>(data), SocketFlags.None);
                // A partial write is treated as a lost connection rather than retried.
                if (octetsWritten != data.Length)
                {
                    throw ConnectionLost($"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
                }
            }
            catch (SocketException e)
            {
                throw ConnectionLost(e.Message);
            }
        }
        
        public void Send(Byte[] data)
        {
            CheckConnected();
            try
            {
                var octetsWritten = _socket.Send(data);
                if (octetsWritten != data.Length)
                {
                    throw ConnectionLost($"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
                }
            }
            catch (SocketException e)
            {
                throw ConnectionLost(e.Message);
            }
        }
    
        public async Task<byte[]> ReadAsync()
        {
            CheckConnected();
            try
            {
                var bufferSegment = new ArraySegment<byte>(new byte[BufferSize]);
                var octetsRead = await _socket.ReceiveAsync(bufferSegment, SocketFlags.None);
                // A receive returning 0 means the peer closed the connection.
                if (octetsRead == 0)
                {
                    throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");
                }

                // Copies only the received bytes: a 100-byte read yields a 100-byte array, not the
                // whole 16 KB buffer.
                return bufferSegment.Slice(0, octetsRead).ToArray();
            }
            catch (SocketException e)
            {
                throw ConnectionLost(e.Message);
            }
        }
        
        public byte[] Read(int extraTimeout = 0)
        {
            CheckConnected();
            var bufferSegment = new ArraySegment<byte>(new byte[BufferSize]);

            try
            {
                var octetsRead = _socket.Receive(bufferSegment);
                if (octetsRead == 0)
                {
                    throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");
                }

                return bufferSegment.Slice(0, octetsRead).ToArray();
            }
            catch (SocketException e)
            {
                throw ConnectionLost(e.Message);
            }
        }
    }
}
