/*
 * Represents an HTTP 406 Not Acceptable response, with the status fixed at 406.
 */
namespace Shared.Http.Exceptions;

public class HttpNotAcceptableException : HttpException
{
    public HttpNotAcceptableException(string message, string body) : base(406, message, body)
    {
    }
}
