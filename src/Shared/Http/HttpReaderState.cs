/*
 * Reader phases; WaitingForHeader is zero and so the default.
 */
namespace Shared.Http
{
    public enum HttpReaderState
    {
        WaitingForHeader,
        WaitingForPayload,
        WaitingForChunkedSize
    }
}
