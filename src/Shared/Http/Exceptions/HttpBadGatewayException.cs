/*
 * Exception for a 502 Bad Gateway response, passing the message and body on to HttpException.
 */
namespace Shared.Http.Exceptions;

public class HttpBadGatewayException : HttpException
{
    public HttpBadGatewayException(string message, string body) : base(502, message, body)
    {
    }
}
