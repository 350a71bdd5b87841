/*
 * Accepts the server side of a WebSocket connection. Start reads from the stream until a full HTTP
 * upgrade request has been parsed, records its X-Forwarded-For header, and answers with a 101
 * handshake response. It then starts the ping logic inherited from WebsocketConnection. After
 * that, frames from the peer are read through the base class's ReadMessage methods.
 */
using System;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Websocket.Security;

namespace Shared.Websocket.Server;

public class WebsocketServerConnection : WebsocketConnection
{
    public string? XForwardedFor { get; private set; }

    /// <summary>
    /// Passing false for masking means frames sent by this side go out unmasked, and " Server" is
    /// appended to the name.
    /// </summary>
    public WebsocketServerConnection(ICommunication stream, string name) : base(stream, false, name + " Server")
    {
    }


    public void Start()
    {
        Status = WebsocketStatus.Open;

        var reader = new HttpRequestReader();

        HttpRequest? request;
        do
        {
            var data = Stream.Read(0);
            // FeedData returns null while the request is still incomplete, so the loop keeps
            // reading chunks until a whole request is parsed.
            request = reader.FeedData(data);
        } while (request == null);

        XForwardedFor = request.Headers.GetString("X-Forwarded-For");

        SendFakeResponse(request);
        StartLogic();
    }

    private void SendFakeResponse(HttpRequest request)
    {
        var key = request.Headers.GetString("Sec-WebSocket-Key");
        // The accept value is the Base64 of the SHA-1 hash of the client's key with the shared
        // handshake GUID appended.
        string responseAccept = key! + WebsocketClientConnection.ServerGuid;
        var responseAcceptData = Encoding.UTF8.GetBytes(responseAccept);
        var acceptSha1Hash = Sha1Digest.ComputeHash(responseAcceptData);
        var acceptSha1Base64Hash = Convert.ToBase64String(acceptSha1Hash);

        var headers = new HttpHeaderDictionary();
        headers.Add("Connection", "Upgrade");
        headers.Add("Upgrade", "websocket");
        headers.Add("Sec-WebSocket-Accept", acceptSha1Base64Hash);

        var handshakeResponse = new HttpResponse(headers, new HttpResponseCode(101),
            "Switching Protocols\r", "", "HTTP/1.1");

        HttpResponseWriter.WriteResponse(Stream, handshakeResponse);
    }
}
