/*
 * Request reader phases; WaitingForHeader is zero and so the default.
 */
namespace Shared.Http.Server
{
    public enum HttpRequestReaderState
    {
        WaitingForHeader,
        WaitingForPayload
    }
}
