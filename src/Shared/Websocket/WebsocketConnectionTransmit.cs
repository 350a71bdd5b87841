/*
 * Builds and writes outgoing frames. Ping, pong and close are single frames with FIN set. Data is
 * cut into chunks of at most 65536 bytes: the first chunk carries the Text or Binary opcode, later
 * chunks use Continuation, and only the last has FIN. Each frame is serialized by
 * WebsocketFrameSerializer and written to the stream, with a new random key when masking is
 * requested.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket;

public static class WebsocketConnectionTransmit
{
    public static void SendPingMessage(ICommunication stream, bool mask)
    {
        Log.Trace("SendPingMessage");
        // A ping has no payload, and the serializer treats the null payload as empty.
        var frame = new WebsocketFrame
        {
            Opcode = WebsocketOpcode.Ping,

            IsFin = true
        };
        if (mask) SetMask(frame);
        SendWebsocketFrame(stream, frame);
    }

    private static void SetMask(WebsocketFrame frame)
    {
        frame.IsMasked = true;
        frame.MaskingKey = WebsocketHelper.CreateMaskingKey();
    }

    public static void SendPongMessage(ICommunication stream, WebsocketPayload pingData, bool mask)
    {
        var pong = new WebsocketFrame
        {
            Opcode = WebsocketOpcode.Pong,
            Payload = pingData,
            IsFin = true
        };
        if (mask) SetMask(pong);
        SendWebsocketFrame(stream, pong);
    }

    public static void SendCloseMessage(ICommunication stream, ushort reason, bool mask)
    {
        var close = new WebsocketFrame
        {
            Opcode = WebsocketOpcode.Close,
            IsFin = true,
            Payload = new WebsocketPayload(reason.ToByteArray(ByteOrder.BigEndian)!)
        };
        if (mask) SetMask(close);
        SendWebsocketFrame(stream, close);
    }

    public static async Task SendWebsocketDataAsync(ICommunication stream, bool isBinary, byte[] octets,
        bool masked)
    {
        var opcode = isBinary ? WebsocketOpcode.Binary : WebsocketOpcode.Text;

        var length = octets.Length;
        var offset = 0;

        // A do-while sends at least one frame, so an empty message still produces one empty frame
        // with FIN set.
        do
        {
            // Example: 150000 bytes go out as frames of 65536, 65536 and 18928 bytes, with FIN
            // only on the third.
            var segmentSize = Math.Min(length, 65536);
            length -= segmentSize;

            var segmentedData = new byte[segmentSize];
            Array.Copy(octets, offset, segmentedData, 0, segmentSize);

            var frame = WebsocketFrameConstructor.ConstructFrame(opcode, segmentedData, length == 0, masked);

            offset += segmentSize;
            opcode = WebsocketOpcode.Continuation;

            var data = WebsocketFrameSerializer.SerializeFrame(frame);

            await stream.SendAsync(data);
        } while (length > 0);
    }

    /// <summary>
    /// Uses the same chunking as the async version but writes each frame synchronously.
    /// </summary>
    public static void SendWebsocketData(ICommunication stream, bool isBinary, byte[] octets, bool masked)
    {
        var opcode = isBinary ? WebsocketOpcode.Binary : WebsocketOpcode.Text;

        var length = octets.Length;
        var offset = 0;

        do
        {
            var segmentSize = Math.Min(length, 65536);
            length -= segmentSize;

            var segmentedData = new byte[segmentSize];
            Array.Copy(octets, offset, segmentedData, 0, segmentSize);

            var frame = WebsocketFrameConstructor.ConstructFrame(opcode, segmentedData, length == 0, masked);

            offset += segmentSize;
            opcode = WebsocketOpcode.Continuation;

            SendWebsocketFrame(stream, frame);
        } while (length > 0);
    }


    private static void SendWebsocketFrame(ICommunication stream, WebsocketFrame frame)
    {
        var data = WebsocketFrameSerializer.SerializeFrame(frame);
        stream.Send(data);
    }
}
