/*
 * Four HTTP verbs; Get is zero and so the default value.
 */
namespace Shared.Http.Header
{
    public enum HttpMethod
    {
        Get,
        Post,
        Put,
        Delete
    }
}
