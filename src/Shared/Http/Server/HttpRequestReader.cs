/*
 * Assembles incoming HTTP/1.1 requests from bytes that arrive in pieces. FeedData appends to a
 * byte buffer whose fill level is _bufferPosition. It then either looks for the blank line closing
 * the header or waits until Content-Length body bytes are buffered, returning null until a full
 * HttpRequest is ready. Consumed bytes are shifted off the front of the buffer, and the state
 * returns to waiting for a header after each request.
 */
using System;
using System.Text;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Http.Server;

public class HttpRequestReader
{
	public class FirstLineInfo
	{
		public string Version { get; set; }
		public string Path { get; set; }
		public HttpMethod Method { get; set; }
	}

	public HttpRequestReader()
	{
		_state = HttpRequestReaderState.WaitingForHeader;
	}

	public HttpRequest FeedData(byte[] data)
	{
		// The buffer, which starts at 102400 bytes, doubles once when the new data would overflow
		// it.
		if (data.Length + _bufferPosition > _buffer.Length) {
			Array.Resize(ref _buffer, _buffer.Length * 2);
		}

		Array.Copy(data, 0, _buffer, _bufferPosition, data.Length);
		_bufferPosition += data.Length;

		switch (_state) {
			case HttpRequestReaderState.WaitingForHeader:
				return CheckHeader();
			case HttpRequestReaderState.WaitingForPayload:
				return CheckPayload();
		}

		return null;
	}

	private HttpRequest CheckPayload()
	{
		if (_bufferPosition < _payloadLengthToWaitFor) {
			Log.Debug($"We are not done yet. {_bufferPosition} waiting for {_payloadLengthToWaitFor}");
			return null;
		}

		var payloadData = new byte[_payloadLengthToWaitFor];
		Array.Copy(_buffer, payloadData, _payloadLengthToWaitFor);
		var request = new HttpRequest(_lastRequest.Method, _lastRequest.Headers, _lastRequest.Path,
			Encoding.UTF8.GetString(payloadData));
		Log.Trace(request.ToString());
		// Bytes left over after this request stay buffered and are examined only on the next
		// FeedData call.
		SkipBuffer(_payloadLengthToWaitFor);
		_state = HttpRequestReaderState.WaitingForHeader;

		return request;
	}

	/// <summary>
	/// Case-insensitive; only GET, PUT, DELETE and POST are known, and anything else throws
	/// ArgumentException.
	/// </summary>
	public static HttpMethod MethodFromString(string method)
	{
		method = method.ToUpper();
		switch (method) {
			case "GET":
				return HttpMethod.Get;
			case "PUT":
				return HttpMethod.Put;
			case "DELETE":
				return HttpMethod.Delete;
			case "POST":
				return HttpMethod.Post;
		}

		throw new ArgumentException("Unknown method: " + method);
	}

	/// <summary>
	/// Expects "METHOD target VERSION" separated by single spaces, e.g. "GET /x HTTP/1.1"; any
	/// version other than HTTP/1.1 throws ArgumentException.
	/// </summary>
	private static FirstLineInfo ParseFirstLine(String firstLine)
	{
		firstLine = firstLine.Trim();
		var values = firstLine.Split(' ');
		var version = values[2];
		if (version != "HTTP/1.1") {
			throw new ArgumentException("Invalid HTTP version: " + version);
		}

		var path = values[1];
		var method = MethodFromString(values[0]);

		return new FirstLineInfo() {
			Version = version,
			Path = path,
			Method = method
		};
	}

	/// <summary>
	/// Splits each line at its first colon and trims both sides, which also removes the CR before
	/// each LF.
	/// </summary>
	private static HttpHeaderDictionary ParseDictionary(string headers)
	{
		var lines = headers.Split('\n');
		var result = new HttpHeaderDictionary();
		foreach (var line in lines) {
			var indexOf = line.IndexOf(':');
			var key = line[..indexOf].Trim();
			var value = line[(indexOf + 1)..].Trim();
			result.Add(key, value);
		}

		return result;
	}

	private HttpRequest VerifyHeader(string headerString)
	{
		var header = headerString.Trim();

		var firstNewLine = header.IndexOf('\n');
		var firstLine = header[..firstNewLine];
		firstLine = firstLine.Trim();

		var remainingString = header[(firstNewLine + 1)..];

		var dictionary = ParseDictionary(remainingString);
		var firstLineInfo = ParseFirstLine(firstLine);
		var path = new HttpUri(firstLineInfo.Path);
		return new HttpRequest(firstLineInfo.Method, dictionary, path, null);
	}

	/// <summary>
	/// Shifts the unconsumed bytes down to index 0; Array.Copy handles the overlapping ranges.
	/// </summary>
	private void SkipBuffer(int octetLength)
	{
		_bufferPosition -= octetLength;
		Array.Copy(_buffer, octetLength, _buffer, 0, _bufferPosition);
	}

	private HttpRequest CheckHeader()
	{
		var arr = new byte[_bufferPosition];
		Array.Copy(_buffer, arr, _bufferPosition);
		var indexOf = arr.AsSpan().IndexOf("\r\n\r\n"u8);

		if (indexOf == -1) {
			return null;
		}

		var headerData = new byte[indexOf];
		Array.Copy(arr, headerData, indexOf);
		var headerString = Encoding.UTF8.GetString(headerData, 0, headerData.Length);
		SkipBuffer(indexOf + 4);

		_lastRequest = VerifyHeader(headerString);

		// Without Content-Length the body is empty, and the request completes as soon as its
		// header does.
		if (_lastRequest.Headers.Exists("Content-Length")) {
			_lastRequest.Headers.GetInt("Content-Length", out _payloadLengthToWaitFor);
		}
		else {
			_payloadLengthToWaitFor = 0;
		}

		_state = HttpRequestReaderState.WaitingForPayload;

		Log.Info("Parsed HTTP header. Waiting for payload.");
		return CheckPayload();
	}

	private byte[] _buffer = new byte[102400];
	private long _bufferPosition;
	private HttpRequestReaderState _state;
	private int _payloadLengthToWaitFor;
	private HttpRequest _lastRequest;
}
