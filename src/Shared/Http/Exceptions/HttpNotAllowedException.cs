/*
 * Represents an HTTP 405 Method Not Allowed response, with the status fixed at 405.
 */
namespace Shared.Http.Exceptions;

public class HttpNotAllowedException : HttpException
{
    public HttpNotAllowedException(string message, string body) : base(405, message, body)
    {
    }
}
