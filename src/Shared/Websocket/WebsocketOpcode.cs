/*
 * Frame opcode values as carried in the low four bits of a WebSocket frame's first byte.
 */
namespace Shared.Websocket 
{
    public enum WebsocketOpcode : byte
    {
        Continuation = 0,
        Text = 0x1,
        Binary = 0x2,
        Close = 0x8,
        Ping = 0x9,
        Pong = 0xA
    }
}
