/*
 * Wraps a request target string, with a bracketed form for logging.
 */
namespace Shared.Http.Header;

public class HttpUri
{
	public HttpUri(string uri)
	{
		Uri = uri;
	}

	public string Uri { get; private set; }

	public override string ToString()
	{
		return "[Uri: " + Uri + "]";
	}
}
