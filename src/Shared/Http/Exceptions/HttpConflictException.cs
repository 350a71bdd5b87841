/*
 * Exception for a 409 Conflict response, passing the message and body on to HttpException.
 */
namespace Shared.Http.Exceptions;

public class HttpConflictException : HttpException
{
    public HttpConflictException(string message, string body) : base(409, message, body)
    {
    }
}
