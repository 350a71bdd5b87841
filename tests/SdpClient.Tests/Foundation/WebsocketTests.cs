/*
 * Exercises the websocket stack over loopback through three cases. The first is a real client and
 * server exchange through a TCP listener. The second is a client handshake whose reply arrives
 * split across reads. The third passes a masked frame through the serializer, the parser and the
 * unmasking helper.
 */
using Shared.Ssl.Server;
using Shared.Base.Stream.Interfaces;
using Shared.Websocket;
using Shared.Websocket.Server;

namespace SdpClient.Tests.Foundation;

public class WebsocketTests
{
    [Fact]
    public void TextMessageTravelsEachWay()
    {
        var port = TestPorts.Free();
        using var listener = new TcpSocketListener(port, "ws-test");
        var serverReady = new TaskCompletionSource<WebsocketServerConnection>();
        // The listener hands over each accepted connection here. Wrapping and starting the server
        // side before completing the task source lets the test read from it once the client has
        // connected.
        listener.OnConnectionOpen += communication =>
        {
            var server = new WebsocketServerConnection(communication, "ws");
            server.Start();
            serverReady.SetResult(server);
        };
        listener.Start();

        using var client = new WebsocketClientConnection(TestPorts.Connect(port, "ws-client"), "ws");
        client.ConnectWebsocket(new Uri($"ws://127.0.0.1:{port}/"));
        // Blocks until the listener callback has run for this client's connection.
        using var serverConnection = serverReady.Task.Result;

        client.SendMessage("from client");
        Assert.Equal("from client", serverConnection.ReadMessage());
        // 70000 bytes exceeds 65535, so this frame needs the 64-bit extended payload length.
        serverConnection.SendMessage(new string('x', 70000));
        Assert.Equal(70000, client.ReadMessage()!.Length);
    }

    [Fact]
    public void HandshakeReplyInPiecesAndFrameInItsLastReadAreBothRead()
    {
        // The reply comes in two writes. The second ends the headers and, in the same read,
        // carries an unmasked final text frame (0x81) with a 5-byte payload, which has to stay
        // buffered for ReadMessage.
        var serve = TestPorts.ServeOnce(out var port, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket"u8.ToArray(),
            [.. "\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n\r\n"u8, 0x81, 5, .. "hello"u8]);

        using var websocket = new WebsocketClientConnection(TestPorts.Connect(port, "ws-split"), "ws");
        websocket.ConnectWebsocket(new Uri($"ws://127.0.0.1:{port}/"));
        Assert.Equal("hello", websocket.ReadMessage());
        serve.Wait();
    }

    [Fact]
    public void MaskedFrameRoundTripsThroughSerializerAndParser()
    {
        var payload = new byte[300];
        new Random(1).NextBytes(payload);
        var frame = WebsocketFrameConstructor.ConstructFrame(WebsocketOpcode.Binary, (byte[])payload.Clone(), true, true);
        var data = WebsocketFrameSerializer.SerializeFrame(frame);

        var parsed = WebsocketFrameParser.Parse(data);
        // A 300-byte payload exceeds 125, so its length sits in the 16-bit extended field that
        // ParseExtended reads.
        WebsocketFrameParser.ParseExtended(ref parsed, data);

        Assert.True(parsed.IsFin && parsed.IsMasked);
        Assert.Equal(WebsocketOpcode.Binary, parsed.Opcode);
        Assert.Equal(300UL, parsed.PayloadLength);
        Assert.Equal(frame.MaskingKey, parsed.MaskingKey);
        var unmasked = new byte[300];
        WebsocketMasking.UnmaskPayload(data, parsed.PayloadOffset, 300, unmasked, 0, parsed.MaskingKey!);
        Assert.Equal(payload, unmasked);
    }
}
