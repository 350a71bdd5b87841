/*
 * General HTTP failure whose status code is taken from the given response code object.
 */
namespace Shared.Http.Exceptions;

public class HttpResponseException : HttpException
{
    public HttpResponseException(string message, string body, HttpResponseCode responseCode, HttpResponseMessage responseMessage)
        : base(responseCode.Code, message, body)
    {
    }
}
