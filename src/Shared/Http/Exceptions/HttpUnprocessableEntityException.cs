/*
 * Represents an HTTP 422 Unprocessable Entity response, with the status fixed at 422.
 */
namespace Shared.Http.Exceptions;

public class HttpUnprocessableEntityException : HttpException
{
    public HttpUnprocessableEntityException(string message, string body) : base(422, message, body)
    {
    }
}
