/*
 * Parsed incoming HTTP request holding the method, request target, headers and UTF-8 body. Headers
 * are copied, so later changes to the source dictionary don't show here.
 */
using Shared.Http.Header;

namespace Shared.Http.Server;

public class HttpRequest
{
	public HttpRequest(HttpMethod method, HttpHeaderDictionary headers, HttpUri path, string body)
	{
		Method = method;
		Headers = new HttpHeaderDictionary(headers);
		Body = body;
		Path = path;
	}

	public HttpMethod Method { get; private set; }
	public HttpHeaderDictionary Headers { get; private set; }

	public HttpUri Path { get; private set; }

	public string Body { get; private set; }

	public override string ToString()
	{
		return $"[HttpRequest: Method={Method}, Headers={Headers}, Body={Body}]";
	}
}
