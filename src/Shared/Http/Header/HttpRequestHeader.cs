/*
 * Builds a full request header block from the request line, the serialized headers and the closing
 * blank line, e.g. "GET /a HTTP/1.1\r\nHost: h\r\n\r\n".
 */
namespace Shared.Http.Header;

public static class HttpRequestHeader
{
	public static string Write(HttpMethod method, HttpUri uri, HttpHeaderDictionary headers)
	{
		var headerData = string.Empty;
		headerData += $"{MethodConverter.MethodToString(method)} {uri.Uri} HTTP/1.1\r\n";
		headerData += HttpHeaderDictionarySerializer.Serialize(headers);
		headerData += "\r\n\r\n";

		return headerData;
	}
}
