/*
 * Represents an HTTP 303 See Other response and keeps the redirect target in Location.
 */
namespace Shared.Http.Exceptions;

public class HttpSeeOtherException : HttpException
{
    public HttpSeeOtherException(string message, string body, string location) : base(303, message, body)
    {
        Location = location;
    }

    public string Location { get; }
}
