/*
 * Represents an HTTP 402 response, the status code used here for license failures.
 */
namespace Shared.Http.Exceptions;

public class HttpLicenseException : HttpException
{
    public HttpLicenseException(string message, string body) : base(402, message, body)
    {
    }
}
