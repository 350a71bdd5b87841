/*
 * Tests JSON-RPC messaging over the shared stream types: newline-delimited text over TCP,
 * websocket frames, UTF-8 reassembly across partial reads, and logging when a UI notification
 * cannot be sent. On the server side a listener's OnConnectionOpen wraps each accepted connection
 * and starts a JsonRpc with Calculator as its target; clients either send raw JSON text or use a
 * JsonRpc proxy. Chunks is a scripted communication whose reads return queued byte arrays one at a
 * time, which fixes exactly where each read splits.
 */
using System.Collections.Concurrent;
using System.Text;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Debug.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication.Rpc.Factory;
using Shared.Ssl.Server;
using StreamJsonRpc;

namespace SdpClient.Tests.Foundation;

public class JsonRpcTests
{
    public class Calculator
    {
        /// <summary>
        /// The attribute fixes the wire name, so raw requests must use "add-numbers", not the C#
        /// method name.
        /// </summary>
        [JsonRpcMethod("add-numbers")]
        public int Add(int a, int b) => a + b;

        [JsonRpcMethod("echo")]
        public string Echo(string text) => text;
    }

    [Fact]
    public void CallOverNewlineDelimitedTextLines()
    {
        var port = TestPorts.Free();
        using var listener = new TcpSocketListener(port, "rpc-test", false);
        // The handler is attached before Start so the first accepted connection is already
        // wrapped.
        listener.OnConnectionOpen += communication =>
            JsonRpcFactory.CreateJsonRpc(new TextLineStreamToMessageCommunication(communication), "server", new Calculator()).StartListening();
        listener.Start();

        var client = new TextLineStreamToMessageCommunication(TestPorts.Connect(port, "rpc-client"));
        // The trailing newline ends the message; the reply is read back without its newline.
        client.SendMessage("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"add-numbers\",\"params\":[2,3]}\n");
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":5}", client.ReadMessage());

        using var rpc = JsonRpcFactory.CreateJsonRpc(new TextLineStreamToMessageCommunication(TestPorts.Connect(port, "rpc-client2")), "client", new object());
        rpc.StartListening();
        // Goes through the JsonRpc proxy on a second connection and blocks on .Result; 40 plus 2
        // gives 42.
        Assert.Equal(42, rpc.InvokeAsync<int>("add-numbers", 40, 2).Result);
    }

    [Fact]
    public void EachMessageTravelsInItsOwnWebsocketFrame()
    {
        var port = TestPorts.Free();
        using var listener = new TcpSocketListener(port, "rpc-ws-test");
        listener.OnConnectionOpen += communication =>
        {
            var server = new Shared.Websocket.Server.WebsocketServerConnection(communication, "rpc");
            server.Start();
            JsonRpcFactory.CreateJsonRpc(server, "server", new Calculator()).StartListening();
        };
        listener.Start();

        using var client = new Shared.Websocket.WebsocketClientConnection(TestPorts.Connect(port, "rpc-ws-client"), "rpc");
        client.ConnectWebsocket(new Uri($"ws://127.0.0.1:{port}/"));
        // A 10 000-character payload makes the first message far larger than the second, so a
        // reply split or merged across frames would show as a wrong result.
        var text = new string('x', 10000);
        client.SendMessage($"{{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"echo\",\"params\":[\"{text}\"]}}");
        client.SendMessage("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"add-numbers\",\"params\":[1,2]}");

        // Replies arrive in request order: the echo reply for id 1, then the sum 3 for id 2.
        Assert.Equal(text, System.Text.Json.JsonDocument.Parse(client.ReadMessage()!).RootElement.GetProperty("result").GetString());
        Assert.Equal(3, System.Text.Json.JsonDocument.Parse(client.ReadMessage()!).RootElement.GetProperty("result").GetInt32());
    }

    private class Chunks(params byte[][] chunks) : ICommunication, ITextMessageCommunication
    {
        private readonly Queue<byte[]> _chunks = new(chunks);
        public void Send(byte[] data) { }
        public Task SendAsync(byte[] data) => Task.CompletedTask;
        /// <summary>
        /// extraTimeout is ignored; reading past the last chunk throws, since Queue.Dequeue fails
        /// on an empty queue.
        /// </summary>
        public byte[] Read(int extraTimeout = 0) => _chunks.Dequeue();
        public Task<byte[]> ReadAsync() => Task.FromResult(_chunks.Dequeue());
        public void Connect(string ipAddress = null) { }
        public void SendMessage(string message) { }
        public Task SendMessageAsync(string message) => Task.CompletedTask;
        public string ReadMessage() => Encoding.UTF8.GetString(_chunks.Dequeue());
        public Task<string> ReadMessageAsync() => Task.FromResult(ReadMessage());
        public void Dispose() { }
    }

    /// <summary>
    /// Reads three bytes at a time into the buffer at the given offset until a newline appears,
    /// asserting every read returns one to three bytes and that no byte outside that three-byte
    /// window is ever written.
    /// </summary>
    private static string ReadLine(System.IO.Stream stream, byte[] buffer, int offset)
    {
        var read = new List<byte>();
        while (!read.Contains((byte)'\n'))
        {
            var count = stream.Read(buffer, offset, 3);
            Assert.InRange(count, 1, 3);
            read.AddRange(buffer.Skip(offset).Take(count));
        }
        Assert.All(buffer.Take(offset).Concat(buffer.Skip(offset + 3)), octet => Assert.Equal(0, octet));
        return Encoding.UTF8.GetString(read.ToArray());
    }

    [Fact]
    public void MultiByteCharactersSplitAcrossReadsArriveWhole()
    {
        var text = Encoding.UTF8.GetBytes("grüße €");
        // "grüße €" is 11 UTF-8 bytes, so three-byte reads split the multi-byte characters; the
        // expected newline is not in the chunk, so AsStream adds one after each message.
        Assert.Equal("grüße €\n", ReadLine(new Chunks(text).AsStream(), new byte[3], 0));
        // A 20-byte buffer read at offset 10 checks that the offset is respected.
        Assert.Equal("grüße €\n", ReadLine(new Chunks(text).AsStream(), new byte[20], 10));

        var line = Encoding.UTF8.GetBytes("grüße\n");
        // The first chunk is "gr" plus the first byte of "ü", so the character must be rejoined
        // across the two reads.
        Assert.Equal("grüße", new TextLineStreamToMessageCommunication(new Chunks(line[..3], line[3..])).ReadMessage());
        Assert.Equal("grüße", new TextLineStreamToMessageCommunication(new Chunks(line[..3], line[3..])).ReadMessageAsync().Result);
    }

    private sealed class CollectingLogTarget : ILogTarget
    {
        public readonly ConcurrentQueue<string> Lines = new();

        public void Log(DateTime time, LogLevel level, string output) => Lines.Enqueue(output);
    }

    [Fact]
    public void FailedUiNotificationIsLogged()
    {
        var log = new CollectingLogTarget();
        // Log targets are registered on the static Log.
        Shared.Debug.Log.AddTarget(log);
        var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(new MemoryStream(), new MemoryStream(), new SystemTextJsonFormatter()));
        // The JsonRpc is disposed before use, so any send through it fails.
        rpc.Dispose();

        new EmpowerContractSender(rpc).SendSetModel(new SetModelContract { View = "login" });

        // Passes only if SendSetModel logs the failure rather than letting it escape.
        Assert.Contains(log.Lines, line => line.StartsWith("Sending empower contract failed"));
    }
}
