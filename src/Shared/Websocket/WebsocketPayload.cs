/*
 * Holds payload bytes for a frame; the string constructor encodes UTF-8 and treats null as an
 * empty string.
 */
using System.Text;

namespace Shared.Websocket;

public class WebsocketPayload
{
    public byte[] Data { get; }

    public WebsocketPayload(byte[] data)
    {
        Data = data;
    }

    public WebsocketPayload(string data) : this(Encoding.UTF8.GetBytes(data ?? string.Empty))
    {
    }
}
