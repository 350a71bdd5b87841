/*
 * Represents an HTTP 503 Service Unavailable response, with the status fixed at 503.
 */
namespace Shared.Http.Exceptions;

public class HttpServiceUnavailableError : HttpException
{
    public HttpServiceUnavailableError(string message, string body) : base(503, message, body)
    {
    }
}
