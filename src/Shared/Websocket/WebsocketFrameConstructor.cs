/*
 * Creates a data frame with the given opcode, payload and FIN flag. A random masking key is
 * attached every time, but the serializer applies it only when masked is true.
 */
namespace Shared.Websocket;

public static class WebsocketFrameConstructor
{
    public static WebsocketFrame ConstructFrame(WebsocketOpcode opcode, byte[] octets, bool isFinalSegment,
        bool masked)
    {
        return new WebsocketFrame
        {
            Opcode = opcode,
            IsFin = isFinalSegment,
            Payload = new WebsocketPayload(octets),
            IsMasked = masked,
            MaskingKey = WebsocketHelper.CreateMaskingKey()
        };
    }
}
