/*
 * Listens for incoming socket connections and hands each accepted socket, wrapped in a
 * SocketCommunication, to OnConnectionOpen subscribers. Subclasses supply the bound socket through
 * CreateListenerSocket; Start puts it into listening mode and then runs an accept loop on a
 * background task. The _running flag is shared between that loop and Dispose: disposing clears it
 * and closes the socket, so the pending accept fails and the loop exits. An unexpected socket
 * error while running replaces the listener and keeps accepting, and with quitOnConnectionLost the
 * loop ends after the first accepted connection.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Ssl.Server
{
    public abstract class SocketListener : ICommunicationServer
    {
        private readonly string _name;
        private readonly bool _quitOnConnectionLost;
        private Socket _listenerSocket;
        private bool _running;
        public event ConnectionOpenDelegate OnConnectionOpen;

        protected abstract Socket CreateListenerSocket();

        protected SocketListener(string name, bool quitOnConnectionLost = true)
        {
            _name = name; 
            _quitOnConnectionLost = quitOnConnectionLost;
        }

        public virtual void Dispose()
        {
            Log.Debug(_name.CreateCallerLog("Disposing"));
            // Cleared before the socket is closed so the accept loop treats the resulting
            // exception as a shutdown rather than a failure.
            _running = false;
            _listenerSocket?.Dispose();
        }

        public void Start()
        {
            // Must run first, because the accept task reads _listenerSocket as soon as it starts.
            StartNewListener();
            StartAcceptTask();
        }

        private void StartAcceptTask()
        {
            _running = true;
            _ = Task.Run(async () =>
            {
                while (_running)
                {
                    try
                    {
                        var socket = await _listenerSocket.AcceptAsync();
                        if (socket != null)
                        {
                            NotifyOnConnectionOpen(new SocketCommunication(socket, _name));
                            if (_quitOnConnectionLost)
                            {
                                // Only accept one socket.
                                _running = false;
                                break;
                            }
                        }
                    }
                    catch (SocketException e)
                    {
                        if (!_running)
                        {
                            // Lost socket was due to dispose.
                            continue;
                        }
                        Log.Warn(_name.CreateCallerLog($"Listener stopped working unexpectedly: '{e.Message}'."));
                        // Disposes the broken socket and binds a fresh one; if that throws, the
                        // exception ends the accept loop.
                        StartNewListener();
                    }
                }
            });
        }

        private void StartNewListener()
        {
            try
            {
                Log.Debug(_name.CreateCallerLog("Prepare listening."));
                _listenerSocket?.Dispose();
                _listenerSocket = CreateListenerSocket();
                _listenerSocket.Listen(Int32.MaxValue);
                Log.Info( _name.CreateCallerLog($"Started listening on '{_listenerSocket.LocalEndPoint}'."));
            }
            catch (SocketException e)
            {
                Log.Fatal(_name.CreateCallerLog($"Couldn't start listening due to '{e.Message}'."));
                // Socket errors are wrapped in an IOException; any other exception is rethrown
                // unchanged.
                throw new IOException("Couldn't start listening socket.");
            }
            catch (Exception e)
            {
                Log.Fatal(_name.CreateCallerLog($"Error during listener start: '{e.Message}'."));
                throw;
            }
        }

        private void NotifyOnConnectionOpen(ICommunication socket)
        {
            OnConnectionOpen?.Invoke(socket);
        }
    }
}
