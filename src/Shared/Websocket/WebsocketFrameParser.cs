/*
 * Decodes a frame header in two steps. Parse reads the first two bytes. Once the rest of the
 * header is buffered, ParseExtended reads the extended length and the masking key. PayloadOffset
 * advances past each field it reads, so it ends at the start of the payload.
 */
using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket;

public static class WebsocketFrameParser
{
    public static WebsocketFrame Parse(byte[] data)
    {
        var frame = new WebsocketFrame
        {
            PayloadOffset = 2,
            IsFin = (data[0] & (1 << 7)) == (1 << 7),
            IsRsv1 = (data[0] & (1 << 6)) == (1 << 6),
            IsRsv2 = (data[0] & (1 << 5)) == (1 << 5),
            IsRsv3 = (data[0] & (1 << 4)) == (1 << 4),
            Opcode = (WebsocketOpcode)(data[0] & 0b00001111),
            IsMasked = (data[1] & (1 << 7)) == (1 << 7)
        };

        var length = (byte)(data[1] & 0b01111111);
        // A 7-bit code of 0 to 125 is the length itself; 126 means 2 more length bytes and 127
        // means 8. For example, a second byte of 0xFE means masked with code 126, so
        // ExtraHeaderOctetSize is 6.
        frame.PayloadLengthHeaderExtraOctetCount = length < 126 ? 0 : length < 127 ? 2 : 8;

        frame.ExtraHeaderOctetSize = frame.PayloadLengthHeaderExtraOctetCount + (frame.IsMasked ? 4 : 0);
        // This value is provisional; ParseExtended overwrites it when an extended length is
        // present.
        frame.PayloadLength = length;

        return frame;
    }


    /// <summary>
    /// data must hold at least 2 plus ExtraHeaderOctetSize bytes. Reading starts at offset 2
    /// because PayloadOffset still points just past the first two bytes.
    /// </summary>
    public static void ParseExtended(ref WebsocketFrame frame, byte[] data)
    {
        if (frame.PayloadLengthHeaderExtraOctetCount > 0)
        {
            var lengthBytes = new byte[frame.PayloadLengthHeaderExtraOctetCount];
            var sourceIndex = frame.PayloadOffset;
            System.Buffer.BlockCopy(data, sourceIndex, lengthBytes, 0, frame.PayloadLengthHeaderExtraOctetCount);
            frame.PayloadOffset += frame.PayloadLengthHeaderExtraOctetCount;
            frame.PayloadLength = frame.PayloadLengthHeaderExtraOctetCount == 2
                ? lengthBytes.ToUInt16(ByteOrder.BigEndian)
                : lengthBytes.ToUInt64(ByteOrder.BigEndian);
        }

        if (frame.IsMasked)
        {
            frame.MaskingKey = new byte[4];
            // The key is read after any extended length, at the offset already advanced past it.
            System.Array.Copy(data, frame.PayloadOffset, frame.MaskingKey, 0, 4);
            frame.PayloadOffset += 4;
        }
        else
        {
            frame.MaskingKey = null;
        }
    }
}
