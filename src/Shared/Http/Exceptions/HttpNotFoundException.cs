/*
 * Represents an HTTP 404 Not Found response, with the status fixed at 404.
 */
namespace Shared.Http.Exceptions;

public class HttpNotFoundException : HttpException
{
    public HttpNotFoundException(string message, string body) : base(404, message, body)
    {
    }
}
