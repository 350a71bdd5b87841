using Nerdbank.Streams;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Types;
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
}
