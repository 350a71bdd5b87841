/*
 * Connection states numbered 0 to 2, with Open first at zero.
 */
namespace Shared.Websocket
{
    public enum WebsocketStatus: int
    {
        Open = 0,
        Connecting = 1,
        Closed = 2
    }
}
