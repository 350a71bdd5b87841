/*
 * Wraps the host name that HttpConnection sends as the Host header.
 */
namespace Shared.Http;

public class HttpHostname
{
	public HttpHostname(string hostname)
	{
		HostName = hostname;
	}

	public string HostName { get; }

	public override string ToString()
	{
		return "[Hostname: " + HostName + "]";
	}
}
