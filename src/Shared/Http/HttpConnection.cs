/*
 * Sends HTTP/1.1 requests over one ICommunication stream and reads back each complete response.
 * Request holds a lock for the whole round trip, so calls on one connection never interleave. It
 * builds the header, sends header and payload as one buffer, then feeds incoming reads to a shared
 * HttpResponseReader until a response is complete. Responses that are neither 2xx nor 101 come
 * back as thrown HttpException subclasses rather than as return values.
 */
using System;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Ssl.Exceptions;

namespace Shared.Http;

public class HttpConnection : IDisposable
{
	public HttpConnection(ICommunication communication, HttpHostname hostname)
	{
		_stream = communication;
		Hostname = hostname;
	}

	public void Dispose()
	{
		_stream.Dispose();
	}

	public HttpHostname Hostname { get; }

	public HttpResponse Request(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] data,
		HttpHeaderDictionary dictionary, int extraTimeout = 0)
	{
		lock (_requestLock) {
			if (Log.IsDebugEnabled) {
				Log.Debug($"[Request: method {method}, uri {uri}, mimeType {mimeType}]");
			}

			// Built outside the try so the catch blocks can report its size; sizes are logged in
			// whole kB by integer division, so 1500 bytes shows as 1.
			var headerData = GetHeaderData(method, uri, mimeType, data, dictionary);

			try {
				WriteBinary(data, headerData);
				return ReadResponse(extraTimeout);
			} catch (SslConnectException) {
				Log.Info($"Request failed. Header was {headerData.Length / 1000} kB, payload was {data.Length / 1000} kB.");
				throw;
			} catch (HttpException e) when (e.StatusCode == 400) {
				Log.Info($"Request rejected. Header was {headerData.Length / 1000} kB.");
				throw;
			}
		}
	}

	private byte[] GetHeaderData(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] data,
		HttpHeaderDictionary dictionary)
	{
		// These headers replace any caller header of the same name, matched case-insensitively;
		// working on a copy leaves the caller's dictionary as it was.
		var headerDictionary = new HttpHeaderDictionary(dictionary);
		headerDictionary.Add("Content-Length", data.Length);
		headerDictionary.Add("Content-Type", mimeType.Mime);
		headerDictionary.Add("Connection", "keep-alive");
		return HeaderToOctets(method, uri, headerDictionary);
	}

	private byte[] HeaderToOctets(HttpMethod method, HttpUri uri, HttpHeaderDictionary dictionary)
	{
		var dataDictionary = new HttpHeaderDictionary(dictionary);
		dataDictionary.Add("Host", Hostname.HostName);
		var header = HttpRequestHeader.Write(method, uri, dataDictionary);
		return Encoding.UTF8.GetBytes(header);
	}

	private void WriteBinary(byte[] payloadData, byte[] headerData)
	{
		var data = new byte[headerData.Length + payloadData.Length];
		Array.Copy(headerData, data, headerData.Length);
		Array.Copy(payloadData, 0, data, headerData.Length, payloadData.Length);
		// Both source arrays are zeroed after copying, so the caller's payload array holds only
		// zeros once the request is sent.
		Array.Clear(payloadData);
		Array.Clear(headerData);
		_stream.Send(data);
	}

	private HttpResponse ReadResponse(int extraTimeout = 0)
	{
		// Clears only the buffered bytes; the reader's parse state is left as it is.
		_responseReader.CleanUp();
		var waitingForResponse = true;
		HttpResponse response = null;
		while (waitingForResponse) {
			var data = _stream.Read(extraTimeout);
			response = _responseReader.FeedData(data);
			Array.Clear(data);
			if (response != null) {
				waitingForResponse = false;
			}
		}

		// ToException maps the status to a specific exception type, which is thrown here instead
		// of returning the response.
		if (!response.Code.IsSuccess) {
			throw response.Code.ToException(new HttpResponseMessage(response.CodeText),
				response.Headers,
				response.Body);
		}

		return response;
	}

	private readonly ICommunication _stream;
	private readonly HttpResponseReader _responseReader = new();
	private readonly object _requestLock = new();
}
