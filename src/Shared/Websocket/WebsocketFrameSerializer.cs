/*
 * Turns a frame into wire bytes. It writes a 16-bit header (FIN, three reserved bits, opcode, mask
 * bit and 7-bit length code), then an optional 2- or 8-byte big-endian extended length. Next comes
 * the masking key when the frame is masked, and finally the payload, XOR-masked if IsMasked is
 * set.
 */
using System.Collections.Generic;
using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket;

public static class WebsocketFrameSerializer
{
    public static byte[] SerializeFrame(WebsocketFrame frame)
    {
        var list = new List<byte>();

        int payloadLength;
        byte[]? payloadLengthBytes;
        var payload = frame.Payload ?? new WebsocketPayload(new byte[] { });
        // Example: a 300-byte payload gets code 126 followed by 0x01 0x2C, and anything from 65536
        // bytes up gets code 127 with 8 length bytes.
        if (payload.Data.Length < 126)
        {
            payloadLength = payload.Data.Length;
            payloadLengthBytes = null;
        }
        else if (payload.Data.Length < 65536)
        {
            payloadLength = 126;
            payloadLengthBytes = ((ushort)payload.Data.Length).ToByteArray(ByteOrder.BigEndian)!;
        }
        else
        {
            payloadLength = 127;
            payloadLengthBytes = ((long)payload.Data.Length).ToByteArray(ByteOrder.BigEndian)!;
        }

        // The bits are packed high to low into an int. For example, an unmasked text frame with
        // FIN and a 5-byte payload gives 0x8105, written as 0x81 0x05.
        var header = frame.IsFin.ToBit();
        header = (header << 1) + frame.IsRsv1.ToBit();
        header = (header << 1) + frame.IsRsv2.ToBit();
        header = (header << 1) + frame.IsRsv3.ToBit();
        header = (header << 4) + (byte)frame.Opcode;
        header = (header << 1) + frame.IsMasked.ToBit();
        header = (header << 7) + payloadLength;
        list.AddRange(((ushort)header).ToByteArray(ByteOrder.BigEndian)!);

        if (payloadLengthBytes != null) list.AddRange(payloadLengthBytes);

        if (frame.IsMasked)
        {
            // A masked frame must have MaskingKey set; the key sits between the length bytes and
            // the masked payload.
            list.AddRange(frame.MaskingKey!);

            var masked_output = new byte[payload.Data.Length];
            WebsocketMasking.MaskPayload(payload.Data, 0, payload.Data.Length, masked_output, 0, frame.MaskingKey!);
            list.AddRange(masked_output);
        }
        else if (payload.Data != null)
        {
            list.AddRange(payload.Data);
        }

        return list.ToArray();
    }
}
