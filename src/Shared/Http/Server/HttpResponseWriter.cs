/*
 * Serializes a response as one UTF-8 write made of the status line, headers, blank line and body.
 * Content-Length is set to the body's UTF-8 byte count, e.g. 2 for "é", replacing any existing
 * value. A null response writes nothing.
 */
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Http.Server;

public static class HttpResponseWriter
{
	public static void WriteResponse(ICommunication stream, HttpResponse response)
	{
		if (response == null) {
			return;
		}

		var data = $"HTTP/1.1 {response.Code.Code} {response.CodeText}\n";
		var dictionary = new HttpHeaderDictionary(response.Headers);
		var length = Encoding.UTF8.GetByteCount(response.Body);
		dictionary.Add("Content-Length", length);
		data += HttpHeaderDictionarySerializer.Serialize(dictionary);
		data += "\r\n\r\n";
		data += response.Body;
		Log.Trace("-> " + data);

		stream.Send(Encoding.UTF8.GetBytes(data));
	}
}
