/*
 * Shared frame engine for both ends of a WebSocket connection. Bytes arriving through ReadMessage,
 * ReadMessageAsync or AddReceivedData pile up in a MemoryStream. ReturnTextIfComplete checks
 * repeatedly whether a whole frame is buffered and cuts it out. It joins text and continuation
 * payloads until a FIN frame arrives, and answers ping, pong and close frames along the way. Sends
 * encode text as UTF-8 and are refused once 15 seconds pass without a complete received frame.
 * StartLogic must run after the handshake to reset that timer and start the background pinger.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket;

public class WebsocketConnection : ITextMessageCommunication, IDisposable
{
    /// <summary>
    /// True on the client side; it decides whether outgoing frames are masked.
    /// </summary>
    private readonly bool _useMasking;
    private readonly string? _name;
    protected readonly ICommunication Stream;
    private WebsocketConnectionLogicUpdater? _updater;
    /// <summary>
    /// Holds received bytes not yet consumed as frames; ReadPayload replaces it with a new stream
    /// that holds only the bytes after the consumed frame.
    /// </summary>
    private MemoryStream _memoryStream = new();
    /// <summary>
    /// Collects unmasked text and continuation payloads until a frame with FIN set completes the
    /// message.
    /// </summary>
    private readonly List<byte> _textOctets = new();
    /// <summary>
    /// Dispose clears this flag, which makes both read loops stop and return null.
    /// </summary>
    private bool _running = true;

    /// <summary>
    /// Time limit in seconds, checked in both send methods. Any complete incoming frame resets the
    /// timer, including pong replies to the background pings.
    /// </summary>
    private const float WebsocketReceiveTimeout = 15.0f;


    private DateTime _lastPacketReceiveTime = DateTime.UtcNow;
    private double TimeSinceLastPacketReceive => (DateTime.UtcNow - _lastPacketReceiveTime).TotalSeconds;


    protected WebsocketStatus Status { get; set; }

    public WebsocketConnection(ICommunication stream, bool useMasking, string? name)
    {
        _useMasking = useMasking;
        Status = WebsocketStatus.Closed;
        Stream = stream;
        _name = name;
    }


    private void HandlePing(WebsocketFrame frame)
    {
        Log.Trace("Received ping message");

        // The pong carries the ping's unmasked payload; the transmit layer masks it again when
        // this side masks.
        WebsocketConnectionTransmit.SendPongMessage(Stream, new WebsocketPayload(UnmaskTextIfNeeded(frame)), _useMasking);
    }

    private static void HandlePong()
    {
        Log.Trace("Received Pong message");
    }

    private void HandleClose(WebsocketFrame frame)
    {
        ushort closeReason = 0;
        // The close code is read as the first two payload bytes in big-endian order; a shorter
        // payload leaves it at 0.
        if (frame.PayloadLength >= 2)
            closeReason = UnmaskTextIfNeeded(frame).ToUInt16(ByteOrder.BigEndian);

        Log.Trace($"Received close message:{closeReason}");

        Status = WebsocketStatus.Closed;


        // The exception ends the caller's read; no close frame is sent back from here.
        throw new IOException("Connection closed by peer.");
    }

    private void Close(ushort reason)
    {
        Log.Trace($"Send close message");
        WebsocketConnectionTransmit.SendCloseMessage(Stream, reason, _useMasking);
    }

    /// <summary>
    /// Returns the payload array itself when the frame is unmasked; otherwise it returns a new
    /// array XORed with the frame's key.
    /// </summary>
    private static byte[] UnmaskTextIfNeeded(WebsocketFrame frame)
    {
        var textWithMask = frame.Payload.Data;
        var unmasked = textWithMask;
        if (frame.IsMasked)
        {
            var tmpUnmasked = new byte[textWithMask.Length];
            WebsocketMasking.UnmaskPayload(textWithMask, 0, textWithMask.Length, tmpUnmasked, 0, frame.MaskingKey);
            unmasked = tmpUnmasked;
        }

        return unmasked;
    }

    /// <summary>
    /// Works in two stages. The first two bytes give the length code and mask bit, which fix how
    /// many more header bytes follow. The full header then gives the real length and the payload
    /// offset. For example, 0x81 0xFE is a masked frame with a 2-byte length, so the header is 8
    /// bytes and PayloadOffset is 8.
    /// </summary>
    private bool IsCompleteFrameAndPayloadReceived([NotNullWhen(true)] out WebsocketFrame? outFrame)
    {
        outFrame = null;
        if (_memoryStream.Length < 2)
            return false;


        var dataStart = new byte[2];

        _memoryStream.Seek(0, SeekOrigin.Begin);
        _memoryStream.Read(dataStart, 0, dataStart.Length);
        // The position goes back to the end after each peek so that later writes append instead of
        // overwriting.
        _memoryStream.Seek(0, SeekOrigin.End);


        var frame = WebsocketFrameParser.Parse(dataStart);


        if (_memoryStream.Length < 2 + frame.ExtraHeaderOctetSize)
            return false;

        var headerSize = 2 + frame.ExtraHeaderOctetSize;
        var headerData = new byte[headerSize];

        _memoryStream.Seek(0, SeekOrigin.Begin);
        _memoryStream.Read(headerData, 0, headerSize);
        _memoryStream.Seek(0, SeekOrigin.End);

        WebsocketFrameParser.ParseExtended(ref frame, headerData);

        // Ensures that offset plus length fits in an array before the int casts below and in
        // ReadPayload.
        if (frame.PayloadLength > (ulong)(Array.MaxLength - frame.PayloadOffset))
            throw new IOException("Websocket payload length exceeds supported size.");


        // Reports false until PayloadOffset plus PayloadLength bytes are buffered.
        if (_memoryStream.Length - frame.PayloadOffset < (int)frame.PayloadLength)
            return false;

        outFrame = frame;
        return true;
    }

    private string? ReturnTextIfComplete()
    {
        while (true)
        {
            if (!IsCompleteFrameAndPayloadReceived(out var frame)) return null;

            // Every complete frame, control or data, counts as traffic for the send timeout.
            _lastPacketReceiveTime = DateTime.UtcNow;

            var payload = ReadPayload(frame);
            frame.Payload = new WebsocketPayload(payload);
            // Binary frames fall through to HandleNonTextOpcode and raise NotImplementedException.
            if (frame.Opcode is WebsocketOpcode.Text or WebsocketOpcode.Continuation)
            {
                _textOctets.AddRange(UnmaskTextIfNeeded(frame));
                // For a non-final fragment the loop continues, because further complete frames may
                // already be in the buffer.
                if (!frame.IsFin) continue;
                var text = Encoding.UTF8.GetString(_textOctets.ToArray());
                _textOctets.Clear();
                return text;
            }
            HandleNonTextOpcode(frame);
        }
    }

    /// <summary>
    /// Copies the payload out and rebuilds the buffer from the bytes that follow this frame. For
    /// example, with 20 bytes buffered, offset 2 and a payload of 10, it returns 10 bytes and the
    /// remaining 8 become the new buffer.
    /// </summary>
    private byte[] ReadPayload(WebsocketFrame frame)
    {
        var length = (int)frame.PayloadLength + frame.PayloadOffset;

        var result = new byte[frame.PayloadLength];

        var oldData = new byte[_memoryStream.Length - length];


        _memoryStream.Seek(frame.PayloadOffset, SeekOrigin.Begin);
        _memoryStream.Read(result, 0, result.Length);
        _memoryStream.Read(oldData, 0, oldData.Length);
        _memoryStream = new MemoryStream();
        _memoryStream.Write(oldData, 0, oldData.Length);
        _memoryStream.Flush();
        return result;
    }


    private void HandleNonTextOpcode(WebsocketFrame frame)
    {
        switch (frame.Opcode)
        {
            case WebsocketOpcode.Ping:
                HandlePing(frame);
                break;
            case WebsocketOpcode.Pong:
                HandlePong();
                break;
            case WebsocketOpcode.Close:
                HandleClose(frame);
                break;
            case WebsocketOpcode.Text:
            default:
                throw new NotImplementedException($"Can not handle opcode:{frame.Opcode}");
        }
    }


    public void SendMessage(string message)
    {
        if (TimeSinceLastPacketReceive >= WebsocketReceiveTimeout) throw new IOException("Timed out");

        if (Log.IsDumpEnabled) Log.Dump("-> '" + message + "'");

        var octets = Encoding.UTF8.GetBytes(message);

        // false selects a text opcode, and the transmit layer splits messages longer than 65536
        // bytes into several frames.
        WebsocketConnectionTransmit.SendWebsocketData(Stream, false, octets, _useMasking);
    }

    public async Task SendMessageAsync(string message)
    {
        if (TimeSinceLastPacketReceive >= WebsocketReceiveTimeout) throw new IOException("Timed out");

        if (Log.IsDumpEnabled) Log.Dump("-> '" + message + "'");

        var data = Encoding.UTF8.GetBytes(message);

        await WebsocketConnectionTransmit.SendWebsocketDataAsync(Stream, false, data, _useMasking);
    }

    public string? ReadMessage()
    {
        while (_running)
        {
            // Frames already buffered are parsed before blocking on the stream, so data added by
            // AddReceivedData is handled first.
            var message = ReturnTextIfComplete();
            if (message != null) return message;

            var data = Stream.Read(0);

            _memoryStream.Write(data, 0, data.Length);
            _memoryStream.Flush();
        }

        return null;
    }

    public async Task<string?> ReadMessageAsync()
    {
        while (_running)
        {
            var message = ReturnTextIfComplete();
            if (message != null) return message;
            var data = await Stream.ReadAsync();

            await _memoryStream.WriteAsync(data, 0, data.Length);
            await _memoryStream.FlushAsync();
        }

        return null;
    }

    public void Dispose()
    {
        // Steps run in order: stop the pinger and the read loops, try to send close code 1000
        // (ignoring an IOException from a broken stream), then dispose the stream.
        Status = WebsocketStatus.Closed;

        _updater?.Dispose();
        _running = false;
        try
        {
            Close(1000);
        }
        catch (IOException)
        {
        }

        Stream.Dispose();
    }

    protected void AddReceivedData(byte[] data)
    {
        _memoryStream.Write(data, 0, data.Length);
    }

    protected void StartLogic()
    {
        // The reset makes the 15-second send limit count from the end of the handshake; the pinger
        // writes to the same stream.
        _lastPacketReceiveTime = DateTime.UtcNow;
        Status = WebsocketStatus.Open;
        var logic = new WebsocketConnectionLogic(Stream, _useMasking);
        _updater = new WebsocketConnectionLogicUpdater(logic);
        _updater.Run();
    }
}
