/*
 * Holds an Accept header value as a settable string property.
 */
namespace Shared.Http;

public class HttpAcceptHeader
{
    public string Accept { get; set; }
}
