/*
 * Represents an HTTP 401 Unauthorized response, with the status fixed at 401.
 */
namespace Shared.Http.Exceptions;

public class HttpUnauthorizedException : HttpException
{
    public HttpUnauthorizedException(string message, string body) : base(401, message, body)
    {
    }
}
