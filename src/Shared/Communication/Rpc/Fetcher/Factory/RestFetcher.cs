/*
 * Sends JSON or file uploads as HTTP requests to one controller URL over a single SslSocket-backed
 * connection, which is opened lazily and kept open for reuse. Fetch and Upload both go through
 * Request, which adds the Accept header and, if given, the Authorization header. If a reused
 * connection fails with an IOException, Request reconnects once and sends the request again.
 * ResetConnection and Dispose close the connection, and the next request opens a new one.
 */
using System.Text;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Ssl;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc.Fetcher.Factory;

public class RestFetcher : IRestFetcher
{
    private static readonly HttpMimeType JsonMimeType = new("application/json");
    private static readonly HttpMimeType FileMimeType = new("application/octet-stream");

    private readonly Uri _url;
    private readonly string _caCertificate;
    private readonly SpaConfig _spa;
    private readonly string _overrideSrcIp;
    private readonly int _timeout;
    private readonly HttpAcceptHeader _acceptHeader;
    private HttpConnection _connection;

    public RestFetcher(Uri url, string caCertificate, SpaConfig spa, int apiVersion, string overrideSrcIp, int timeout)
    {
        _url = url;
        _caCertificate = caCertificate;
        _spa = spa;
        _overrideSrcIp = overrideSrcIp;
        _timeout = timeout;
        // The API version becomes a vendor media type; apiVersion 3 gives
        // "application/vnd.sdp.v3+json".
        _acceptHeader = new HttpAcceptHeader { Accept = $"application/vnd.sdp.v{apiVersion}+json" };
    }

    public void Connect()
    {
        // Calling this again does nothing while a connection exists; use ResetConnection to force
        // a new one.
        if (_connection != null) return;

        var socket = new SslSocket(_url, _caCertificate, _spa, _overrideSrcIp, _timeout, "Controller");
        socket.Connect();
        _connection = new HttpConnection(socket, new HttpHostname(_url.Host));
    }

    public TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, AuthorizationHeader header,
        int extraTimeout = 0) where TReturnType : new()
    {
        // A null payload turns into a GET with an empty body; any other payload is serialized to
        // UTF-8 JSON and POSTed.
        var method = inData == null ? HttpMethod.Get : HttpMethod.Post;
        var data = inData == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(inData.ToJson());
        var response = Request(method, location, JsonMimeType, data, header, extraTimeout);
        // An empty or missing body yields a newly constructed TReturnType instead of a
        // deserialization attempt, which is why the new() constraint is needed.
        return string.IsNullOrEmpty(response.Body) ? new TReturnType() : response.Body.ToObject<TReturnType>();
    }

    public void Upload(string uri, string filePath, AuthorizationHeader header)
    {
        // The whole file is read into memory and sent as one octet-stream body. The response is
        // ignored.
        Request(HttpMethod.Post, uri, FileMimeType, File.ReadAllBytes(filePath), header, 0);
    }

    public void ResetConnection()
    {
        _connection?.Dispose();
        _connection = null;
    }

    public void Dispose()
    {
        ResetConnection();
    }

    private HttpResponse Request(HttpMethod method, string location, HttpMimeType mimeType, byte[] data,
        AuthorizationHeader header, int extraTimeout)
    {
        var headers = new HttpHeaderDictionary();
        headers.Add("Accept", _acceptHeader.Accept);
        if (header != null) headers.Add("Authorization", header.Value);

        // This is recorded before Connect. Only a connection left over from earlier can have been
        // closed by the server, so an IOException on a new connection is passed up instead of
        // retried.
        var reused = _connection != null;
        Connect();
        try
        {
            // The first attempt receives a copy of the payload, and the original array is kept for
            // a possible retry.
            return _connection.Request(method, new HttpUri(location), mimeType, (byte[])data.Clone(), headers, extraTimeout);
        }
        catch (IOException e) when (reused)
        {
            Log.Debug($"Controller connection was closed ({e.Message}), reconnecting.");
            ResetConnection();
            Connect();
            // There is only one retry; an IOException on the fresh connection is passed to the
            // caller.
            return _connection.Request(method, new HttpUri(location), mimeType, data, headers, extraTimeout);
        }
    }
}
