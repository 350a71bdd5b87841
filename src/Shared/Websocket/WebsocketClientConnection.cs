/*
 * Performs the client side of the WebSocket opening handshake. ConnectWebsocket sends an upgrade
 * request built by WebsocketRequestHandshake. Upgrade then parses the response and checks
 * Sec-WebSocket-Accept against the key that was sent. Any bytes after the response are moved into
 * the frame buffer before the ping logic starts. Frames sent by this side are masked.
 */
using System;
using System.IO;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Http;
using Shared.Http.Header;
using Shared.Debug;
using Shared.Websocket.Security;

namespace Shared.Websocket;

public class WebsocketClientConnection : WebsocketConnection
{
    public WebsocketClientConnection(ICommunication stream, string name) : base(stream, true, name)
    {
    }

    /// <summary>
    /// The fixed GUID that the handshake appends to the key before hashing; the server connection
    /// uses the same constant to build its answer.
    /// </summary>
    public const string ServerGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    public void ConnectWebsocket(Uri uri, string? acceptHeader = null)
    {
        Status = WebsocketStatus.Connecting;

        var request = WebsocketRequestHandshake.GenerateWebsocketRequestHandshake(uri, acceptHeader, out var secretKey);

        var encoded = Encoding.UTF8.GetBytes(request);
        Stream.Send(encoded);

        // This first chunk may not hold the whole response, so Upgrade keeps reading until the
        // reader has a complete one.
        var response = Stream.Read(0);

        Upgrade(response, secretKey!);
    }

    private void Upgrade(byte[] handshakeResponse, string secretKey)
    {
        var reader = new HttpResponseReader();
        var response = reader.FeedData(handshakeResponse);

        while (response == null) response = reader.FeedData(Stream.Read(0));
        // A non-success status becomes an exception that carries the code text, headers and body,
        // and the connection is never started.
        if (!response.Code.IsSuccess)
            throw response.Code.ToException(new Shared.Http.HttpResponseMessage(response.CodeText), response.Headers,
                response.Body);


        var acceptHeader = response.Headers.GetString("Sec-WebSocket-Accept")!;

        var magic = Encoding.UTF8.GetBytes(secretKey + ServerGuid);
        var sha1 = Sha1Digest.ComputeHash(magic);
        var encodedSha1 = Convert.ToBase64String(sha1);

        // If the server's answer does not equal the locally computed hash, an IOException ends the
        // connection attempt.
        if (acceptHeader != encodedSha1) throw new IOException("Websocket handshake error");
        Log.Debug("Handshake successful!");

        // Bytes read past the end of the HTTP response can already be the first frames, so they go
        // into the receive buffer where ReadMessage will find them.
        AddReceivedData(reader.GetRemainingData());
        StartLogic();
    }
}
