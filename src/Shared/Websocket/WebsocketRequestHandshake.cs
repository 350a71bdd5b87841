/*
 * Builds the client's HTTP GET upgrade request for a URI, with Host, Upgrade, Connection, version
 * 13 and Sec-WebSocket-Key headers plus an optional Accept header. The key is also returned
 * through the out parameter so the caller can check the server's accept value against it.
 */
using System;
using Shared.Http.Header;

namespace Shared.Websocket;

public static class WebsocketRequestHandshake
{
    public static string GenerateWebsocketRequestHandshake(Uri url, string? acceptHeader, out string key)
    {
        // we should send random, but fixed key works as well
        key = "dGhlIHNhbXBsZSBub25jZQ==";

        var headers = new HttpHeaderDictionary();
        headers.Add("Upgrade", "websocket");
        headers.Add("Host", url.Host);
        headers.Add("Connection", "Upgrade");
        headers.Add("Sec-WebSocket-Version", "13");
        headers.Add("Sec-WebSocket-Key", key);

        if (acceptHeader != null) headers.Add("Accept", acceptHeader);

        // Only the path and query go into the request line; the host travels in the Host header.
        var path = new HttpUri(url.PathAndQuery);
        return HttpRequestHeader.Write(Shared.Http.Header.HttpMethod.Get, path, headers);
    }
}
