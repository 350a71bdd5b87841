/*
 * Exercises the shared HTTP stack: a request through HttpConnection to an HttpServer backed by an
 * echo executor, reading bodies from raw canned replies, and mapping status codes to exception
 * types.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Http.Server.Factory;
using Shared.Http.Server.Interfaces;

namespace SdpClient.Tests.Foundation;

public class HttpTests
{
    private class EchoExecutor : IHttpExecutor
    {
        public HttpResponse Execute(HttpRequest request)
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", "text/plain");
            // "/missing" yields 404; any other path echoes method, path and body, e.g. "Post
            // /hello ping".
            return request.Path.Uri == "/missing"
                ? new HttpResponse(headers, new HttpResponseCode(404), "Not Found", "no such path")
                : new HttpResponse(headers, new HttpResponseCode(200), "OK", $"{request.Method} {request.Path.Uri} {request.Body}");
        }
    }

    private static HttpResponse Post(HttpConnection connection, string path, string body)
    {
        return connection.Request(HttpMethod.Post, new HttpUri(path), new HttpMimeType("text/plain"),
            Encoding.UTF8.GetBytes(body), new HttpHeaderDictionary());
    }

    [Fact]
    public void RequestThroughHttpConnectionReachesHttpServerAndErrorStatusBecomesException()
    {
        var port = TestPorts.Free();
        using var server = HttpServerFactory.CreateServer(port, new EchoExecutor());
        server.Start();
        using var connection = new HttpConnection(TestPorts.Connect(port, "http-test"), new HttpHostname("localhost"));

        // The method is printed by its enum name, "Post".
        Assert.Equal("Post /hello ping", Post(connection, "/hello", "ping").Body);

        // A 404 reply becomes HttpNotFoundException carrying the status code and the body.
        var error = Assert.Throws<HttpNotFoundException>(() => Post(connection, "/missing", ""));
        Assert.Equal(404, error.StatusCode);
        Assert.Equal("no such path", error.Body);
    }

    [Theory]
    [InlineData("Transfer-Encoding: chunked\r\n\r\n5\r\nHello\r\n7\r\n, world\r\n0\r\n\r\n")]
    [InlineData("transfer-encoding: chunked\r\n\r\n5\r\nHello\r\n7\r\n, world\r\n0\r\n\r\n")]
    [InlineData("content-length: 12\r\n\r\nHello, world")]
    public void ChunkedOrSizedResponseBodyIsReadWhateverItsHeaderCase(string headersAndBody)
    {
        // ServeOnce sends the raw bytes as the reply; the chunks of 5 and 7 bytes add up to the
        // same 12 characters as the content-length case.
        var serve = TestPorts.ServeOnce(out var port, Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n" + headersAndBody));

        using var connection = new HttpConnection(TestPorts.Connect(port, "chunked-test"), new HttpHostname("localhost"));
        Assert.Equal("Hello, world", Post(connection, "/", "").Body);
        // Waits for the one-shot server task to finish.
        serve.Wait();
    }

    [Theory]
    [InlineData(401, typeof(HttpUnauthorizedException))]
    [InlineData(412, typeof(HttpPreconditionFailedException))]
    [InlineData(503, typeof(HttpServiceUnavailableError))]
    [InlineData(418, typeof(HttpResponseException))]
    public void StatusCodeMapsToItsException(int code, Type expected)
    {
        var exception = new HttpResponseCode(code).ToException(new HttpResponseMessage("m"), new HttpHeaderDictionary(), "b");
        // IsType checks the exact type, so 418, which has no specific exception, must come back as
        // the base HttpResponseException itself.
        Assert.IsType(expected, exception);
        Assert.Equal(code, exception.StatusCode);
    }
}
