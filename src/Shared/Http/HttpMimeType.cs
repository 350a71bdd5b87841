/*
 * Wraps a MIME type string sent as a request's Content-Type header.
 */
namespace Shared.Http;

public class HttpMimeType
{
	public HttpMimeType(string mimeType)
	{
		Mime = mimeType;
	}

	public string Mime { get; }

	public override string ToString()
	{
		return "[Mime: " + Mime + "]";
	}
}
