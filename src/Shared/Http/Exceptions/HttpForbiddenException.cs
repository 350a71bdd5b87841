/*
 * Represents an HTTP 403 Forbidden response, with the status fixed at 403.
 */
namespace Shared.Http.Exceptions;

public class HttpForbiddenException : HttpException
{
    public HttpForbiddenException(string message, string body) : base(403, message, body)
    {
    }
}
