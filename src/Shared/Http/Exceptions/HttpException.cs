/*
 * Base exception for HTTP failures, keeping the numeric status code and the response body text.
 */
namespace Shared.Http.Exceptions;

public class HttpException : Exception
{
    public HttpException(int statusCode, string message, string body) : base(message)
    {
        StatusCode = statusCode;
        Body = body;
    }

    public int StatusCode { get; }

    public string Body { get; }
}
