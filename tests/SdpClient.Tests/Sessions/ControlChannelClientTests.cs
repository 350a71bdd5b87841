using Nerdbank.Streams;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using StreamJsonRpc;

namespace SdpClient.Tests.Sessions;

public class ControlChannelClientTests
{
    private class Gateway(int code)
    {
        [JsonRpcMethod("update-tokens", UseSingleObjectParameterDeserialization = true)]
        public bool UpdateTokens(object contract) => throw new LocalRpcException($"error {code}") { ErrorCode = code };
    }

    [Theory]
    [InlineData(0, typeof(SessionNotFoundException))]
    [InlineData(1, typeof(OperationFailedException))]
    [InlineData(2, typeof(OperationFailedException))]
    [InlineData(3, typeof(ClaimsTokenInvalidException))]
    [InlineData(4, typeof(NewEntitlementTokenRequiredException))]
    [InlineData(5, typeof(NewClaimsTokenRequiredException))]
    [InlineData(6, typeof(NewEntitlementTokenRequiredException))]
    [InlineData(7, typeof(NewEntitlementTokenRequiredException))]
    [InlineData(8, typeof(NewClaimsTokenRequiredException))]
    [InlineData(9, typeof(InvalidDeviceClaimsException))]
    public void GatewayErrorCodesBecomeTheExceptionsGatewayLogicHandles(int code, Type expected)
    {
        var (clientStream, gatewayStream) = FullDuplexStream.CreatePair();
        using var gateway = JsonRpc.Attach(gatewayStream, new Gateway(code));
        var rpc = new JsonRpc(clientStream);
        using var client = new ControlChannelClient(rpc, 1, "test");
        rpc.StartListening();

        var request = client.BeginUpdateTokens(null, null, null);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!request.ResultCollected() && DateTime.UtcNow < deadline) Thread.Sleep(20);

        Assert.IsType(expected, Record.Exception(() => request.GetResult()));
    }

    private class Vpnd : IVpnDriverControlChannelCommunication
    {
        public bool Connected => true;
        public event ConnectionChangedDelegate OnConnectionChanged;
        public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) { }
        public void Receive(string siteId, string message) => OnControlChannelMessageReceived?.Invoke(siteId, System.Text.Json.Nodes.JsonNode.Parse(message));
    }

    [Fact]
    public void ReadMessageWaitsForTheNextMessageOfItsSite()
    {
        var vpnd = new Vpnd();
        using var channel = new VpnDriverControlChannel(vpnd, "Site A");
        var read = Task.Run(channel.ReadMessage);
        Thread.Sleep(200);

        vpnd.Receive("Site B", "{\"site\":\"B\"}");
        vpnd.Receive("Site A", "{\"site\":\"A\"}");

        Assert.True(read.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal("{\"site\":\"A\"}", read.Result);
    }
}
