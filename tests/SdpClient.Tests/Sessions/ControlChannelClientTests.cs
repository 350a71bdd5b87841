/*
 * Tests the gateway control-channel pieces in process: ControlChannelClient over a real JSON-RPC
 * pair, VpnDriverControlChannel over a fake driver, and GatewayLogic over fake token and channel
 * objects. ResultOf connects a client to a gateway target through an in-memory duplex stream. It
 * then polls the request until its result is collected and captures what GetResult throws. The
 * GatewayLogic tests call Process with increasing times and check IsConnected and the counters the
 * fakes keep.
 */
using Nerdbank.Streams;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using StreamJsonRpc;

namespace SdpClient.Tests.Sessions;

public class ControlChannelClientTests
{
    /// <summary>
    /// Fails every update-tokens call with a JSON-RPC error that carries the given code, so each
    /// code's mapping can be checked.
    /// </summary>
    private class Gateway(int code)
    {
        [JsonRpcMethod("update-tokens", UseSingleObjectParameterDeserialization = true)]
        public bool UpdateTokens(object contract) => throw new LocalRpcException($"error {code}") { ErrorCode = code };
    }

    private class SilentGateway
    {
        /// <summary>
        /// Returns a task that never completes, so update-tokens never gets an answer.
        /// </summary>
        [JsonRpcMethod("update-tokens", UseSingleObjectParameterDeserialization = true)]
        public Task<bool> UpdateTokens(object contract) => new TaskCompletionSource<bool>().Task;

        [JsonRpcMethod("unreachable-sites", UseSingleObjectParameterDeserialization = true)]
        public string UnreachableSites(object contract) => "yes";
    }

    private static Exception ResultOf(Func<ControlChannelClient, IControlChannelRequestHandler> begin, object gatewayTarget, int seconds)
    {
        // Each end of the pair reads what the other writes, so no socket is involved.
        var (clientStream, gatewayStream) = FullDuplexStream.CreatePair();
        using var gateway = JsonRpc.Attach(gatewayStream, gatewayTarget);
        // The client's RPC starts listening only after ControlChannelClient has been built on it.
        var rpc = new JsonRpc(clientStream);
        using var client = new ControlChannelClient(rpc, 1, "test");
        rpc.StartListening();

        var request = begin(client);
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!request.ResultCollected() && DateTime.UtcNow < deadline) Thread.Sleep(20);

        Assert.True(request.ResultCollected());
        // Null when GetResult returns normally, otherwise the exception it threw.
        return Record.Exception(() => request.GetResult());
    }

    /// <summary>
    /// Several codes share an exception type: 1 and 2, then 4, 6 and 7, then 5 and 8.
    /// </summary>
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
        // Gateway.UpdateTokens ignores its argument, so null tokens are enough here.
        Assert.IsType(expected, ResultOf(client => client.BeginUpdateTokens(null, null, null), new Gateway(code), 10));
    }

    [Fact]
    public void UnreadableAnswerFailsTheRequest()
    {
        Assert.IsType<IOException>(ResultOf(client => client.SendUnreachableSites(["Site A"]), new SilentGateway(), 10));
    }

    [Fact]
    public void UnansweredRequestFailsAfterTheTimeout()
    {
        // The 40 second limit leaves room for the client's own timeout, which must surface as an
        // IOException.
        Assert.IsType<IOException>(ResultOf(client => client.BeginUpdateTokens(null, null, null), new SilentGateway(), 40));
    }

    /// <summary>
    /// Always reports itself connected and drops outgoing messages. Receive raises the message
    /// event as if a message had arrived for the given site.
    /// </summary>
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
        // The reader starts before any message arrives, and the 200 ms sleep lets it begin waiting
        // first.
        var read = Task.Run(channel.ReadMessage);
        Thread.Sleep(200);

        // A message for another site comes first and has to be skipped.
        vpnd.Receive("Site B", "{\"site\":\"B\"}");
        vpnd.Receive("Site A", "{\"site\":\"A\"}");

        Assert.True(read.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal("{\"site\":\"A\"}", read.Result);
    }

    /// <summary>
    /// A fake that serves as both token provider and claims consumer. It has a claims token only
    /// after Supply, and RefreshClaimsToken always succeeds while counting calls.
    /// </summary>
    internal class Tokens : ITokenProvider, IDeviceClaimsTokenConsumer
    {
        public int Refreshes;
        public event ClaimsTokenUpdated OnClaimsTokenUpdated;
        public event EntitlementTokensUpdated OnEntitlementTokensUpdated;
        public event Action OnClaimsTokenExpired;
        public event DeviceClaimsUpdated DeviceClaimsUpdated;
        public AuthenticationData AuthenticationData { get; set; }
        public ClaimsToken ClaimsToken { get; set; }
        public AuthorizationData AuthorizationData { get; set; }
        public TokenValidity EntitlementTokensValidity { get; set; } = TokenValidity.Valid;
        public TokenValidity ClaimsTokenValidity { get; set; } = TokenValidity.Valid;
        public DeviceClaimsToken DeviceClaimsToken => null;
        public (string, string, string, string)? SendLogs { get; set; }
        public EntitlementToken GetEntitlementToken(string site) => null;
        /// <summary>
        /// Increments the count; the result is always true because the count is positive
        /// afterwards.
        /// </summary>
        public bool RefreshClaimsToken(string tokenId) => ++Refreshes > 0;
        public bool UpdateTokenId(string tokenId, int timeLeft = 0) => true;
        public void CleanUp() { }

        public void Supply(string tokenId)
        {
            // Expires one hour ahead; the other fields are filled only as far as construction
            // needs.
            ClaimsToken = new ClaimsToken(tokenId, new ClaimsTokenInfo(tokenId, "", "alice", DateTime.Now.AddHours(1)));
            OnClaimsTokenUpdated?.Invoke(new AuthenticationData { ClaimsToken = ClaimsToken });
        }
    }

    /// <summary>
    /// Combines the factory, the client and the request handler in one object. Every request
    /// returns this object, every result counts as collected at once, and GetResult runs the given
    /// function, so one function scripts the outcome of all requests.
    /// </summary>
    private class Channel(Func<bool> result) : IControlChannelFactory, IControlChannelClient, IControlChannelRequestHandler
    {
        public int Logins;
        public Connection Connection => Connection.Connected;
        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic) => this;
        public void CleanUp() { }
        public void Dispose() { }
        public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
        {
            Logins++;
            return this;
        }
        public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken) => this;
        public IControlChannelRequestHandler SendUnreachableSites(IEnumerable<string> siteNames) => this;
        public bool GetResult() => result();
        public bool ResultCollected() => true;
    }

    [Fact]
    public void GatewayLogsInOnlyOnceAClaimsTokenIsThere()
    {
        var tokens = new Tokens();
        var channel = new Channel(() => true);
        // The same Tokens instance is passed as both the token provider and the device claims
        // consumer.
        var gateway = new GatewayLogic("site-a", "gateway-a1", "test", channel, tokens, tokens, new RetryTimer(0.0));

        // With no claims token there is no login and no connection.
        gateway.Process(1.0);
        Assert.False(gateway.IsConnected);
        Assert.Equal(0, channel.Logins);

        tokens.Supply("first");
        gateway.Process(2.0);
        Assert.True(gateway.IsConnected);
        Assert.Equal(1, channel.Logins);
    }

    [Fact]
    public void GatewayRefreshesAnInvalidClaimsTokenOnceAndIsNotConnectedMeanwhile()
    {
        var tokens = new Tokens();
        // Every login throws that the current claims token is invalid, naming that token's id.
        var channel = new Channel(() => throw new ClaimsTokenInvalidException("invalid", null, tokens.ClaimsToken.Info.TokenId));
        var gateway = new GatewayLogic("site-a", "gateway-a1", "test", channel, tokens, tokens, new RetryTimer(0.0));
        tokens.Supply("first");

        gateway.Process(1.0);
        gateway.Process(2.0);
        Assert.False(gateway.IsConnected);
        tokens.Supply("second");
        gateway.Process(3.0);
        gateway.Process(4.0);

        // Two logins, one for each supplied token, but only one refresh: the second invalid token
        // does not lead to a second refresh.
        Assert.Equal(2, channel.Logins);
        Assert.Equal(1, tokens.Refreshes);
        Assert.False(gateway.IsConnected);
    }
}
