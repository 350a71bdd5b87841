/*
 * Immutable HTTP response, either parsed or to be written. Headers are copied on construction, so
 * later changes to the source dictionary don't show here. Body is null for the header-only
 * responses built during parsing.
 */
using Shared.Http.Header;

namespace Shared.Http;

public class HttpResponse
{
	public HttpResponse(HttpHeaderDictionary headers, HttpResponseCode code, string codeText, string body,
		string version = "HTTP/1.1")
	{
		Code = code;
		Headers = new HttpHeaderDictionary(headers);
		CodeText = codeText;
		Body = body;
		Version = version;
	}

	public string Version { get; }
	public HttpHeaderDictionary Headers { get; }
	public HttpResponseCode Code { get; }
	public string CodeText { get; }
	public string Body { get; }

	public override string ToString()
	{
		return $"[HttpResponse: Headers={Headers}, Code={Code}, CodeText={CodeText}, Payload={Body}]";
	}
}
