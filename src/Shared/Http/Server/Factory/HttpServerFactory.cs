/*
 * Creates an HttpServer on a TCP listener for the given port and executor; the server is returned
 * without Start having been called.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Http.Server.Interfaces;
using Shared.Ssl.Server;

namespace Shared.Http.Server.Factory;

public static class HttpServerFactory
{
	public static HttpServer CreateServer(int port, IHttpExecutor executor, string name = "HttpServer")
	{
		var server = new TcpSocketListener(port, name, false);
		return new HttpServer(server, executor);
	}
}
