using Shared.Base.Stream;
using Shared.Communication.Rpc.Factory;
using Shared.Ssl.Server;
using StreamJsonRpc;

namespace SdpClient.Tests.Foundation;

public class JsonRpcTests
{
    public class Calculator
    {
        [JsonRpcMethod("add-numbers")]
        public int Add(int a, int b) => a + b;
    }

    [Fact]
    public void CallOverNewlineDelimitedTextLines()
    {
        var port = TestPorts.Free();
        using var listener = new TcpSocketListener(port, "rpc-test", false);
        listener.OnConnectionOpen += communication =>
            JsonRpcFactory.CreateJsonRpc(new TextLineStreamToMessageCommunication(communication), "server", new Calculator()).StartListening();
        listener.Start();

        var client = new TextLineStreamToMessageCommunication(TestPorts.Connect(port, "rpc-client"));
        client.SendMessage("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"add-numbers\",\"params\":[2,3]}\n");
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":5}", client.ReadMessage());

        using var rpc = JsonRpcFactory.CreateJsonRpc(new TextLineStreamToMessageCommunication(TestPorts.Connect(port, "rpc-client2")), "client", new object());
        rpc.StartListening();
        Assert.Equal(42, rpc.InvokeAsync<int>("add-numbers", 40, 2).Result);
    }
}
