/*
 * Runs one server-side connection: it reads data, feeds the request reader, passes each complete
 * request to the executor and writes the response back. An executor exception becomes a 500
 * response instead of ending the loop. Any exception from reading, parsing or writing ends the
 * connection.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Header;
using Shared.Http.Server.Interfaces;

namespace Shared.Http.Server;

public class HttpServerConnection : IDisposable
{
	public HttpServerConnection(ICommunication communication, IHttpExecutor executor)
	{
		_reader = new HttpRequestReader();
		_executor = executor;
		_stream = communication;
	}

	public void Dispose()
	{
		// Only stops the loop; the stream is disposed when Process exits.
		_running = false;
	}

	public void Process()
	{
		try {
			while (_running) {
				var data = _stream.Read(15);
				var request = _reader.FeedData(data);
				// A request completed after Dispose is dropped without a response.
				if (request == null || !_running) {
					continue;
				}

				HttpResponse response;

				try {
					response = _executor.Execute(request);
				}
				catch (Exception e) {
					Log.Error("Error occurred on SAML authentication: " + e);
					var dictionary = new HttpHeaderDictionary();
					dictionary.Add("Content-Type", "text");
					response = new HttpResponse(dictionary, new HttpResponseCode(500), "Error", "An error occurred. Please try again.",
						"");
				}

				HttpResponseWriter.WriteResponse(_stream, response);
			}
		}
		catch (Exception e) {
			Log.Debug("HTTP Server connection has died. " + e.Message);
		}

		_stream.Dispose();
	}

	private readonly HttpRequestReader _reader;
	private readonly IHttpExecutor _executor;
	private readonly ICommunication _stream;
	private bool _running = true;
}
