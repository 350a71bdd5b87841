/*
 * Parses HTTP/1.0 or 1.1 responses from bytes that arrive in arbitrary pieces. FeedData appends
 * each piece to a pending buffer and runs a state machine. It first finds the blank line that ends
 * the header, then collects a body sized by Content-Length or sent in chunks, returning null until
 * a whole response is ready. Consumed bytes are cut from the front of the buffer, and body bytes
 * collect in a separate stream that PayloadIsDone decodes as UTF-8. After each response the state
 * goes back to waiting for a header, and leftover bytes stay buffered.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Http;

public class HttpResponseReader
{
	public void CleanUp()
	{
		_bufferStream.SetLength(0);
	}

	public HttpResponse FeedData(byte[] data)
	{
		// Leading CR/LF bytes are dropped only at the very start of a new response, e.g. a stray
		// CRLF after the previous body.
		if (_state == HttpReaderState.WaitingForHeader && _bufferStream.Length == 0) {
			data = SkipToStart(data);
		}

		_bufferStream.Write(data, 0, data.Length);

		Array.Clear(data, 0, data.Length);

		switch (_state) {
			case HttpReaderState.WaitingForHeader:
				return CheckHeader();
			case HttpReaderState.WaitingForPayload:
				return CheckPayload();
			case HttpReaderState.WaitingForChunkedSize:
				return CheckChunkedSize();
		}

		return null;
	}

	public byte[] GetRemainingData()
	{
		return _bufferStream.ToArray();
	}

	/// <summary>
	/// Counts leading bytes 10 and 13: [13,10,72] becomes [72], all-CR/LF input becomes empty, and
	/// input with none is returned unchanged.
	/// </summary>
	private static byte[] SkipToStart(byte[] data)
	{
		var count = 0;
		foreach (var c in data) {
			if (c != 10 && c != 13) {
				break;
			}

			++count;
		}

		if (count == 0) {
			return data;
		}

		if (count == data.Length) {
			return Array.Empty<byte>();
		}

		var newData = new byte[data.Length - count];
		Array.Copy(data, count, newData, 0, newData.Length);
		Array.Clear(data, 0, data.Length);

		return newData;
	}

	/// <summary>
	/// Reads a hex chunk-size line. After the first chunk the buffer begins with the CRLF that ends
	/// the previous chunk's data, so the search starts at offset 2. Example: "\r\n1a\r\n..." gives
	/// indexOf 4, then start 2 and length 2, so "1a" parses to 26 and 6 bytes are skipped. String
	/// indices serve as byte counts, which match while these bytes are single-byte characters.
	/// </summary>
	private HttpResponse CheckChunkedSize()
	{
		if (_bufferStream.Length < 2) return null;
		var arr = _bufferStream.ToArray();
		var str = Encoding.UTF8.GetString(arr, 0, arr.Length);
		int offset = _chunkCount > 0 ? 2 : 0;
		int start = 0;
		var indexOf = str.IndexOf("\r\n", offset, StringComparison.Ordinal);
		if (indexOf == -1) {
			return null;
		}

		if (str.StartsWith("\r\n", StringComparison.Ordinal)) {
			start = "\r\n".Length;
			indexOf -= "\r\n".Length;
		}


		var substring = str.Substring(start, indexOf);

		var payloadLength = int.Parse(substring.Trim(), NumberStyles.HexNumber);

		SkipBuffer(indexOf + 2 + offset);

		// A zero size ends the body; after at least one chunk, whatever remains in the buffer is
		// discarded.
		if (payloadLength == 0) {
			if (_chunkCount > 0 && _bufferStream.Length != 0) {
				SkipBuffer((int)_bufferStream.Length);
			}

			return PayloadIsDone();
		}

		_state = HttpReaderState.WaitingForPayload;
		_payloadLengthToWaitFor = payloadLength;
		return CheckPayload();
	}

	/// <summary>
	/// Waits until the buffer holds the full length, then moves exactly that many bytes into the
	/// body stream. Chunked bodies go back to reading the next size line; otherwise the response is
	/// complete.
	/// </summary>
	private HttpResponse CheckPayload()
	{
		if (_bufferStream.Length < _payloadLengthToWaitFor) {
			Log.Trace($"We are not done yet. {_bufferStream.Length} waiting for {_payloadLengthToWaitFor}");
			return null;
		}

		var buffer = _bufferStream.ToArray();
		var data = new byte[_payloadLengthToWaitFor];
		Array.Copy(buffer, data, _payloadLengthToWaitFor);
		_memoryStream.Write(data, 0, data.Length);
		_memoryStream.Flush();
		SkipBuffer(_payloadLengthToWaitFor);

		if (!_payloadIsChunked) {
			return PayloadIsDone();
		}

		_chunkCount++;
		_state = HttpReaderState.WaitingForChunkedSize;
		return CheckChunkedSize();
	}

	/// <summary>
	/// Resets per-response state so the next FeedData starts on a new header; bytes still pending
	/// in the buffer are kept.
	/// </summary>
	private HttpResponse PayloadIsDone()
	{
		var payloadData = new byte[_memoryStream.Length];
		_memoryStream.Seek(0, SeekOrigin.Begin);
		ReadFully(_memoryStream, payloadData, payloadData.Length);
		var payloadString = Encoding.UTF8.GetString(payloadData, 0, payloadData.Length);

		var response = new HttpResponse(_lastResponse.Headers, _lastResponse.Code, _lastResponse.CodeText, payloadString,
			_lastResponse.Version);
		_memoryStream = null;
		_payloadLengthToWaitFor = 0;
		_state = HttpReaderState.WaitingForHeader;

		return response;
	}

	/// <summary>
	/// Splits on the first two spaces: "HTTP/1.1 404 Not Found" gives HTTP/1.1, 404 and "Not
	/// Found", while "HTTP/1.1 200" gives empty text. A non-numeric code throws IOException.
	/// </summary>
	private static FirstLineInfo ParseFirstLine(string firstLine)
	{
		firstLine = firstLine.Trim();
		var firstSpace = firstLine.IndexOf(' ');
		var version = firstLine[..firstSpace];
		firstLine = firstLine[(firstSpace + 1)..].Trim();
		var secondSpace = firstLine.IndexOf(' ');
		var rawCode = firstLine;
		var responseText = "";
		if (secondSpace != -1) {
			rawCode = firstLine[..secondSpace];
			responseText = firstLine[secondSpace..].Trim();
		}

		if (!int.TryParse(rawCode, out var code)) {
			throw new IOException($"Could not parse response code '{rawCode}' from string '{firstLine}'");
		}

		return new FirstLineInfo() {
			Version = version,
			Code = new HttpResponseCode(code),
			ResponseText = responseText
		};
	}

	/// <summary>
	/// Splits each line at its first colon, so "Host: a:80" yields Host and "a:80". Trimming
	/// removes the CR, blank lines are skipped, and a repeated name keeps its last value.
	/// </summary>
	private static HttpHeaderDictionary ParseDictionary(string headers)
	{
		var lines = headers.Split('\n');
		var result = new HttpHeaderDictionary();
		foreach (var line in lines) {
			var trimmed = line.Trim();
			if (trimmed.Length == 0) {
				continue;
			}

			var indexOf = trimmed.IndexOf(':');
			var key = trimmed[..indexOf].Trim();
			var value = trimmed[(indexOf + 1)..].Trim();
			result.Add(key, value);
		}

		return result;
	}

	private static HttpResponse VerifyHeader(string headerString)
	{
		var header = headerString;

		var firstNewLine = header.IndexOf('\n');
		var firstLine = header[..firstNewLine];
		firstLine = firstLine.Trim();

		var remainingString = header[(firstNewLine + 1)..];

		var dictionary = ParseDictionary(remainingString);
		var firstLineInfo = ParseFirstLine(firstLine);
		return new HttpResponse(dictionary, firstLineInfo.Code, firstLineInfo.ResponseText, null, firstLineInfo.Version);
	}

	private void SkipBuffer(int octetLength)
	{
		var oldArr = _bufferStream.ToArray();
		_bufferStream.SetLength(0);
		_bufferStream.Write(oldArr, octetLength, oldArr.Length - octetLength);
	}

	private HttpResponse CheckHeader()
	{
		var arr = _bufferStream.ToArray();
		var indexOf = arr.AsSpan().IndexOf("\r\n\r\n"u8);

		if (indexOf == -1) {
			return null;
		}

		_memoryStream = new MemoryStream();
		var headerData = new byte[indexOf];
		Array.Copy(arr, headerData, indexOf);
		var headerString = Encoding.UTF8.GetString(headerData, 0, headerData.Length);

		SkipBuffer(indexOf + 4);

		_lastResponse = VerifyHeader(headerString);

		// Any other version returns null without advancing the state, though the header bytes are
		// already consumed.
		if (_lastResponse.Version != "HTTP/1.1" && _lastResponse.Version != "HTTP/1.0") {
			return null;
		}

		_payloadIsChunked = false;

		// Body length rules: 204 has none, Transfer-Encoding chunked switches to chunk mode, and
		// otherwise Content-Length applies, or zero when it is absent.
		if (_lastResponse.Code.Code == 204) {
			_payloadLengthToWaitFor = 0;
		}
		else if (_lastResponse.Headers.Exists("Transfer-Encoding")) {
			var transferEncoding = _lastResponse.Headers.GetString("Transfer-Encoding").Trim();
			_payloadIsChunked = transferEncoding.ToLower() == "chunked";
			_chunkCount = 0;
		}
		else {
			if (_lastResponse.Headers.Exists("Content-Length")) {
				var success = _lastResponse.Headers.GetInt("Content-Length", out _payloadLengthToWaitFor);
				if (!success) {
					throw new IOException("Invalid content length.");
				}
			}
			else {
				_payloadLengthToWaitFor = 0;
			}
		}

		if (_payloadIsChunked) {
			_state = HttpReaderState.WaitingForChunkedSize;
			return CheckChunkedSize();
		}

		_state = HttpReaderState.WaitingForPayload;

		return CheckPayload();
	}

	private static void ReadFully(MemoryStream source, byte[] buffer, int count)
	{
		var total = 0;
		while (count > 0) {
			var readCount = source.Read(buffer, total, count);
			if (readCount == 0) {
				throw new IOException("Unexpected end of stream while reading.");
			}

			total += readCount;
			count -= readCount;
		}
	}


	private class FirstLineInfo
	{
		public string Version { get; init; }
		public HttpResponseCode Code { get; init; }
		public string ResponseText { get; init; }
	}

	private readonly MemoryStream _bufferStream = new();
	private HttpReaderState _state = HttpReaderState.WaitingForHeader;
	private int _payloadLengthToWaitFor;
	private HttpResponse _lastResponse;
	private bool _payloadIsChunked = false;
	private MemoryStream _memoryStream = null;
	private int _chunkCount;
}
