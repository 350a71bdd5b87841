/*
 * Accepts connections from an ICommunicationServer and serves each one on its own thread-pool task
 * through an HttpServerConnection. Live connections are tracked in a locked list so Dispose can
 * stop them. Each task removes its entry when Process returns and disposes it through using.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Server.Interfaces;

namespace Shared.Http.Server;

public class HttpServer : IDisposable
{
	public HttpServer(ICommunicationServer server, IHttpExecutor executor)
	{
		_server = server;
		_executor = executor;
		server.OnConnectionOpen += Server_OnConnectionOpen;
	}

	private void Server_OnConnectionOpen(ICommunication connection)
	{
		Task.Run(() => {
			using var serverConnection = new HttpServerConnection(connection, _executor);
			Log.Info("A new HTTP connection has been made to the client.");
			lock (_connections) {
				_connections.Add(serverConnection);
			}
			serverConnection.Process();
			lock (_connections) {
				_connections.Remove(serverConnection);
			}
		});
	}

	public void Start()
	{
		_server.Start();
	}

	public void Dispose()
	{
		// Disposing a connection only clears its run flag, so each loop ends after its current
		// read.
		_server?.Dispose();
		lock (_connections) {
			foreach (var httpServerConnection in _connections) {
				httpServerConnection.Dispose();
			}
		}
	}

	private readonly IHttpExecutor _executor;
	private readonly ICommunicationServer _server;
	private readonly List<HttpServerConnection> _connections = new();
}
