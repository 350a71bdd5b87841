/*
 * Holds a response's reason phrase text for building exceptions.
 */
namespace Shared.Http;

public class HttpResponseMessage
{
	public HttpResponseMessage(string message)
	{
		Message = message;
	}

	public string Message { get; }
}
