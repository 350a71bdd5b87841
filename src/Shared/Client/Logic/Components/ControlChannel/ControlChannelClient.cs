/*
 * Sends login, token-update and unreachable-site requests over a StreamJsonRpc connection and
 * reports each outcome through a request handler that is returned before the call completes. Every
 * request goes through RequestWithTaskAsync, which stamps the API version and attaches a
 * cancellation token. Its completion is routed through ContinueTaskResult, which maps faults to
 * domain exceptions via ConvertFromErrorCode. The last claims and entitlement token IDs sent are
 * kept so those exceptions can name the token that was rejected. Connection switches to
 * Disconnected when the RPC channel drops or the client is disposed.
 */
namespace Shared.Client.Logic.Components.ControlChannel;

using Microsoft.VisualStudio.Threading;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

public class ControlChannelClient : IControlChannelClient, IDisposable
{
    private readonly JsonRpc _rpc;
    private readonly int _apiVersion;
    private readonly string _debugName;
    /// <summary>
    /// Set by BeginLogin, and by BeginUpdateTokens when a claims token is given; it is read only
    /// when building token exceptions, so errors refer to the most recent ID sent.
    /// </summary>
    private string _claimsTokenId;
    private string _entitlementTokenId;

    public ControlChannelClient(JsonRpc rpc, int apiVersion, string debugName)
    {
        // Starts as Connected; HandleDisconnect is the only place that changes it afterwards.
        Connection = Connection.Connected;
        _apiVersion = apiVersion;
        _debugName = debugName;
        _rpc = rpc;
        _rpc.Disconnected += HandleDisconnect;
    }

    public Connection Connection { get; private set; }

    public void Dispose()
    {
        // Unsubscribing before disposing keeps the event from calling HandleDisconnect. The direct
        // call below then sets the state with null args, so no lost-connection message is logged.
        _rpc.Disconnected -= HandleDisconnect;
        _rpc.Dispose();
        HandleDisconnect(null, null);
    }

    public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        Log.Info(_debugName.CreateCallerLog($"Begin login request with '{claimsToken.Info.TokenId}'."));
        // Stored before sending so that a rejection of this login is reported with these IDs.
        _claimsTokenId = claimsToken.Info.TokenId;
        _entitlementTokenId = entitlementToken.TokenInfo.TokenId;

        var handler = new ControlChannelRequestHandler(_debugName);
        var contract = new AuthTokenContract
        {
            ClaimsToken = claimsToken.Token,
            UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
            EntitlementToken = entitlementToken.Raw
        };
        var task = RequestWithTaskAsync<bool, AuthTokenContract>("login", contract);
        // The continuation runs on the default scheduler for any outcome, and it creates the
        // handler's callback only once the RPC task has finished; the handler itself is returned
        // before the request completes.
        task.ContinueWith(_ => ContinueTaskResult(task, handler.CreateRequest(), "Login"), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        return handler;
    }

    public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        Log.Debug(_debugName.CreateCallerLog("Begin update-tokens request."));

        // Any token may be null here: a null token leaves its stored ID unchanged and is sent as a
        // null field in the contract.
        if (claimsToken != null)
        {
            _claimsTokenId = claimsToken.Info.TokenId;
        }

        if (entitlementToken != null)
        {
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
        }

        var handler = new ControlChannelRequestHandler(_debugName);
        var contract = new AuthTokenContract
        {
            ClaimsToken = claimsToken?.Token,
            UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
            EntitlementToken = entitlementToken?.Raw
        };
        var task = RequestWithTaskAsync<bool, AuthTokenContract>("update-tokens", contract);
        task.ContinueWith(_ => ContinueTaskResult(task, handler.CreateRequest(), "UpdateTokens"), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        return handler;
    }

    public IControlChannelRequestHandler SendUnreachableSites(IEnumerable<string> siteNames)
    {
        Log.Debug(_debugName.CreateCallerLog("Begin send unreachable sites request."));
        var contract = new UnreachableSitesContract
        {
            Sites = siteNames,
        };

        var handler = new ControlChannelRequestHandler(_debugName);
        var task = RequestWithTaskAsync<bool, UnreachableSitesContract>("unreachable-sites", contract);
        task.ContinueWith(_ => ContinueTaskResult(task, handler.CreateRequest(), "UnreachableSites"), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        return handler;
    }

    /// <summary>
    /// Turns the finished task into one callback. A faulted task yields its first inner exception
    /// mapped by ConvertFromErrorCode. A canceled task, for example when the token from
    /// RequestWithTaskAsync fires, yields a bare IOException. A successful task passes its result
    /// with a null error.
    /// </summary>
    private void ContinueTaskResult<T>(
        Task<T> task,
        Action<AsyncRequestResult<T>, string> callback,
        string requesterName)
    {
        if (task.IsFaulted)
        {
            var inner = task.Exception.InnerException ?? task.Exception;
            callback(new AsyncRequestResult<T>(default, ConvertFromErrorCode(inner)), requesterName);
        }
        else if (task.IsCanceled)
        {
            callback(new AsyncRequestResult<T>(default, new IOException()), requesterName);
        }
        else
        {
            callback(new AsyncRequestResult<T>(task.Result, null), requesterName);
        }
    }

    private Task<T> RequestWithTaskAsync<T, TD>(string method, TD data)
        where TD : IGatewayContract
    {
        // Every contract carries the client's API version, set on the caller's object before
        // sending.
        data.Version = _apiVersion;
        try
        {
            var cts = CommunicationHelper.GetTimeoutTokenSource();
            // WithCancellation makes the returned task end as canceled once the token fires, even
            // if the RPC call itself has not returned.
            var task = _rpc.InvokeWithParameterObjectAsync<T>(method, data, cts.Token).WithCancellation(cts.Token);
            // Disposes the token source once the task ends in any state.
            task.ContinueWith(_ => cts.Dispose(), TaskScheduler.Default);
            return task;
        }
        catch (Communication.Rpc.RpcException e)
        {
            // These catches only see exceptions thrown while starting the call; failures after
            // that surface through the task and are mapped in ContinueTaskResult.
            throw ConvertFromErrorCode(e);
        }
        /* These exceptions are caused by e.g. connection timeout and errors in the gateway. */
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
        {
            // Only the message is kept, so callers see an IOException for these transport-level
            // failures.
            throw new IOException(e.Message);
        }
    }

    /// <summary>
    /// Both RPC exception types carry a numeric code that is cast to ControlChannelErrorCodes. A
    /// lost connection becomes an IOException without a message, and anything else becomes an
    /// IOException with the original message.
    /// </summary>
    private Exception ConvertFromErrorCode(Exception e)
    {
        if (e is Communication.Rpc.RpcException rpc)
        {
            return ConvertFromErrorCode((ControlChannelErrorCodes)rpc.RpcError.Code, rpc);
        }

        if (e is RemoteInvocationException r)
        {
            return ConvertFromErrorCode((ControlChannelErrorCodes)r.ErrorCode, r);
        }

        if (e is ConnectionLostException)
        {
            return new IOException();
        }

        return new IOException(e.Message);
    }

    /// <summary>
    /// For example, a code of 5 casts to ClaimsTokenExpired and yields
    /// NewClaimsTokenRequiredException carrying the stored claims token ID. InvalidMessage (2) and
    /// any code outside 0 to 9 fall to the default OperationFailedException.
    /// </summary>
    private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
    {
        switch (code)
        {
            case ControlChannelErrorCodes.NoSession:
                return new SessionNotFoundException();
            case ControlChannelErrorCodes.ClaimsTokenInvalid:
                return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);
            case ControlChannelErrorCodes.ClaimsTokenRevoked:
            case ControlChannelErrorCodes.ClaimsTokenExpired:
                return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
            case ControlChannelErrorCodes.EntitlementTokenInvalid:
            case ControlChannelErrorCodes.EntitlementTokenRevoked:
            case ControlChannelErrorCodes.EntitlementTokenExpired:
                return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);
            case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                return new InvalidDeviceClaimsException(code.ToString(), e);
            case ControlChannelErrorCodes.ServerError:
                return new OperationFailedException(_debugName.CreateCallerLog($"Internal Server Error on gateway. {e.Message}."), e);
            default:
                return new OperationFailedException(_debugName.CreateCallerLog($"Something is not right. {e.Message}."), e);
        }
    }

    /// <summary>
    /// When called from Dispose with null args, only the first debug line and the state change
    /// happen. Stream errors are logged at debug level and other reasons as warnings.
    /// </summary>
    private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
    {
        Log.Debug(_debugName.CreateCallerLog("Control channel is disconnected."));
        if (args != null)
        {
            var message = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
            if (args.Reason == DisconnectedReason.StreamError)
            {
                Log.Debug(message);
            }
            else
            {
                Log.Warn(message);
            }
        }

        Connection = Connection.Disconnected;
    }

    /// <summary>
    /// ConvertFromErrorCode casts raw numeric RPC error codes into this enum, so each member's
    /// number must match the code it stands for.
    /// </summary>
    private enum ControlChannelErrorCodes
    {
        NoSession = 0,
        ServerError = 1,
        InvalidMessage = 2,
        ClaimsTokenInvalid = 3,
        EntitlementTokenInvalid = 4,
        ClaimsTokenExpired = 5,
        EntitlementTokenExpired = 6,
        EntitlementTokenRevoked = 7,
        ClaimsTokenRevoked = 8,
        UntrustedClaimsTokenInvalid = 9,
    }
}
