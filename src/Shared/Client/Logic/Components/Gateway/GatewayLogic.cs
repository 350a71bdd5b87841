/*
 * Keeps one gateway's control-channel session alive and keeps its tokens current, driven by
 * periodic calls to Process. Each Process call is gated by a retry timer. When it runs, it drops a
 * disconnected client, creates a new one through the factory when none exists, and then advances a
 * small state machine in _tokenAction: Login sends claims, device claims and entitlement tokens;
 * Update resends them on an existing session; Nothing means idle. Token-provider and device-claims
 * events push the machine back to Update. Server rejections arrive as exceptions and are mapped to
 * token refreshes, a return to Login, or a permanently stopped timer. Dispose unhooks those events
 * after closing the channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.Gateway;

public class GatewayLogic : IGatewayLogic
{
    /// <summary>
    /// The pending work for the control channel. Login opens a session with all tokens, Update
    /// resends tokens on a logged-in session, and Nothing means no request is due.
    /// </summary>
    private enum TokenActions
    {
        Nothing,
        Login,
        Update
    }
        
    public bool IsConnected { get; private set; }
    /// <summary>
    /// Example: when connected but a new entitlement token has arrived, _tokenAction is Update, so
    /// this is still true until the update request succeeds.
    /// </summary>
    public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing;
    public string GatewayName { get; }
    /// <summary>
    /// Starts at Login, so the first usable channel always begins with a login request.
    /// </summary>
    private TokenActions _tokenAction = TokenActions.Login;

    private IControlChannelClient? _controlChannelClient;
    /// <summary>
    /// A request handler stays here across Process calls until ResultCollected is true. The request
    /// is therefore sent once and then polled, not re-sent on every call.
    /// </summary>
    private IControlChannelRequestHandler? _loginRequestHandler;
    private IControlChannelRequestHandler? _updateTokensRequestHandler;
    private readonly object _controlChannelDisposeLock = new();
    /// <summary>
    /// While this is true, ProcessApis holds back the login until HandleClaimsTokenUpdated delivers
    /// the refreshed claims token.
    /// </summary>
    private bool _waitingClaimsTokenUpdate;
    /// <summary>
    /// Cleared just before a login or update request is sent, and set by NewTokenArrived. If it is
    /// true after a request finishes, the request went out with tokens that are now stale.
    /// </summary>
    private bool _hasIncomingTokenDuringRequest;
    /// <summary>
    /// Remembers that one claims-token refresh was already tried after a
    /// ClaimsTokenInvalidException. A second such exception then stops retrying. It is cleared by a
    /// later successful pass that is not still logging in.
    /// </summary>
    private bool _invalidClaimsTokenDetected;

    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
    private readonly IControlChannelFactory _controlChannelFactory;
    private readonly RetryTimer _reconnectRetryTimer;
    private readonly string _siteId;
    private readonly string _debugName;

    public GatewayLogic(string siteId, string gatewayName, string debugName, IControlChannelFactory controlChannelFactory, ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceTokenConsumer, RetryTimer increasingRetryTimer)
    {
        _siteId = siteId;
        GatewayName = gatewayName;
        _debugName = debugName;

        _tokenProvider = tokenProvider;
        _controlChannelFactory = controlChannelFactory;
        _reconnectRetryTimer = increasingRetryTimer;

        // These subscriptions hold a reference to this object. They are removed only in CleanUp,
        // so Dispose must be called to detach it from the provider and the consumer.
        _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;

        _deviceTokenConsumer = deviceTokenConsumer;
        _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
    }

    public void ChangeTimeoutBehavior(RetryTimer.Behavior behavior)
    {
        _reconnectRetryTimer.TimeoutBehavior = behavior;
    }

    public void ForceReconnect()
    {
        // Only the state changes here. The login happens on a later Process call, once the timer
        // has timed out and the channel is connected.
        _tokenAction = TokenActions.Login;
    }

    public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
    {
        // Does nothing when no client exists yet or after the channel was disposed.
        _controlChannelClient?.SendUnreachableSites(siteNames);
    }

    /// <summary>
    /// Dropping the pending update handler makes the next Update build a fresh request that reads
    /// the latest tokens. A result still outstanding for the old request is no longer polled.
    /// </summary>
    private void NewTokenArrived()
    {
        _hasIncomingTokenDuringRequest = true;
        _updateTokensRequestHandler = null;

        // ForceReconnect() was called when waiting for a new claims token.
        if (_tokenAction != TokenActions.Login)
        {
            // Instead of trying to send all tokens that just got updated when we go into the next update, just try to update all of them.
            _tokenAction = TokenActions.Update;
        }
    }

    /// <summary>
    /// Clearing _waitingClaimsTokenUpdate after NewTokenArrived releases the login that ProcessApis
    /// held back after a refresh request.
    /// </summary>
    private void HandleClaimsTokenUpdated(AuthenticationData authenticationData)
    {
        if (authenticationData == null) return;

        Log.Debug(_debugName.CreateCallerLog($"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));
        NewTokenArrived();
        _waitingClaimsTokenUpdate = false;
    }

    private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
    {
        // Expired entitlement tokens are not announced. ProcessInternal fails every pass while
        // they are expired anyway.
        if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired) return;

        Log.Debug(_debugName.CreateCallerLog("New entitlement token supplied. Will send it."));
        NewTokenArrived();
    }

    private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken deviceClaimsToken)
    {
        // Device claims are only pushed once the entitlement tokens are usable. Both NotValid and
        // Expired are ignored, and so is a null token.
        if (deviceClaimsToken == null ||
            (_tokenProvider.EntitlementTokensValidity == TokenValidity.NotValid ||
             _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired))
        {
            Log.Debug(_debugName.CreateCallerLog("Not updating device claims because tokens are not valid yet."));
            return;
        }

        Log.Debug(_debugName.CreateCallerLog("New device claims supplied. Will send it."));
        NewTokenArrived();
    }

    public void Dispose()
    {
        CleanUp();
    }

    // Control channel must be disposed before TokenProvider to avoid deadlock.
    private void CleanUp()
    {
        DisposeControlChannel();

        _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
        _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;
        _waitingClaimsTokenUpdate = false;
        // With Nothing set, NeedsUpdate then depends only on IsConnected.
        _tokenAction = TokenActions.Nothing;
    }

    private void DisposeControlChannel()
    {
        // The lock keeps two callers, such as Dispose and ProcessInternal, from disposing the same
        // client twice. The handlers are cleared even when no client exists, so no stale request
        // survives.
        lock (_controlChannelDisposeLock)
        {
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;

            if (_controlChannelClient == null)
            {
                return;
            }
            Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));
            // The factory is cleaned up before the client itself is disposed and the field is
            // cleared.
            _controlChannelFactory.CleanUp();
            _controlChannelClient.Dispose();
            _controlChannelClient = null;
        }
    }

    public void Process(Time currentTime)
    {
        // Between timeouts Process returns at once and leaves IsConnected unchanged.
        if (!_reconnectRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        try
        {
            // The timer is restarted in Normal behavior before any work. A failure or exception
            // therefore waits a full retry interval, while the Reset calls below make the next
            // pass eligible sooner.
            _reconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            ProcessResult processResult = ProcessInternal();
            // Success reached while Login is still pending only means a login is under way, so the
            // invalid-claims marker is kept for that case.
            if (processResult == ProcessResult.Success && _tokenAction != TokenActions.Login)
            {
                _invalidClaimsTokenDetected = false;
            }

            // Continue and Aborted also reset the timer and return, but they leave IsConnected as
            // it was. Only Failed and the caught exceptions reach the assignment of false at the
            // end.
            if (processResult != ProcessResult.Failed)
            {
                _reconnectRetryTimer.Reset();

                // IsConnected becomes true only after a fully finished pass on a connected channel
                // with no login pending. Example: a login that is still awaiting its result
                // returns Continue and does not set it.
                if (processResult == ProcessResult.Success && _controlChannelClient?.Connection == Connection.Connected && _tokenAction != TokenActions.Login)
                {
                    IsConnected = true;
                }
                return;
            }
        }
        catch (ClaimsTokenInvalidException e)
        {
            Log.Warn(_debugName.CreateCallerLog($"Could not process the claims token. Reason: {e.Message}."));
            // The flag is still set only if no successful non-login pass has happened since the
            // first refresh attempt.
            if (_invalidClaimsTokenDetected)
            {
                // This means even after trying to get a new claims token, the provided one is invalid too. Therefore, it's not possible to finish login; stop retrying.
                ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
            }
            else
            {
                // Client side can not detect an invalid claims token on its own. Since the generated token by the client is guaranteed to be correct, the reason
                // are unlikely to be client related. Until we have a proper solution, try to recover once by creating a new claims token.
                _invalidClaimsTokenDetected = true;
                Log.Warn(_debugName.CreateCallerLog("Will try to refresh claims token once."));
                // The state only moves back to Login, and the login is held until a new claims
                // token arrives, when the provider accepts the refresh request.
                if (_tokenProvider.RefreshClaimsToken(e.TokenId))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
        }
        catch (NewClaimsTokenRequiredException e)
        {
            Log.Warn(_debugName.CreateCallerLog($"Rejected the claims token. Reason: {e.Message}. Will try to refresh."));
            // Reset lets the next Process call retry without waiting out the current interval.
            _reconnectRetryTimer.Reset();
            if (_tokenProvider.UpdateTokenId(e.TokenId))
            {
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
        }
        catch (NewEntitlementTokenRequiredException e)
        {
            Log.Warn(_debugName.CreateCallerLog($"Rejected the entitlement token. Reason: '{e.Message}."));
            _reconnectRetryTimer.Reset();
            // Unlike the claims case, the state is not changed here. The new entitlement token
            // comes through HandleEntitlementTokensUpdated, which switches to Update unless a
            // login is already pending.
            _tokenProvider.UpdateTokenId(e.TokenId);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error(_debugName.CreateCallerLog($"Incompatible API version '{e.Message}'."));
            // An incompatible API version cannot recover by retrying, so the timer is parked in
            // ForceNeverTimeout.
            ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
        }
        catch (SessionNotFoundException)
        {
            // When a gateway restarts, the session is reset and the gateway will reply this.
            // Go back to login here because the gateway is in an ambiguous state.
            Log.Warn(_debugName.CreateCallerLog($"Session not found."));
            _reconnectRetryTimer.Reset();
            // A new login is forced, and it is not made to wait for a claims token, because the
            // current one was not rejected.
            _tokenAction = TokenActions.Login;
            _waitingClaimsTokenUpdate = false;
        }
        catch (IOException e)
        {
            // I/O failures only reach IsConnected = false. The next attempt comes after the normal
            // retry interval set by RestartTimer.
            Log.Warn(_debugName.CreateCallerLog($"Connection/request failed. Reason: '{e.Message}'."));
        }
        catch (Exception e) when (e is InvalidDeviceClaimsException || e is OperationFailedException)
        {
            Log.Error(_debugName.CreateCallerLog($"Connection to failed due to '{e.Message}'."));
        }

        // Reached by a Failed result and by every caught exception.
        IsConnected = false;
    }

    private ProcessResult ProcessInternal()
    {
        // Expired claims or entitlement tokens fail the pass before the channel is touched. The
        // Failed result then makes Process set IsConnected to false.
        if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired || _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
        {
            return ProcessResult.Failed;
        }

        // A lost connection is disposed and recreated within the same pass, by the null check
        // below.
        if (_controlChannelClient?.Connection == Connection.Disconnected)
        {
            Log.Warn(_debugName.CreateCallerLog("Gateway connection is lost. Will reconnect."));
            DisposeControlChannel();
        }

        // A fresh client has no session, so any old handlers are discarded and Login is forced
        // even if an Update was pending.
        if (_controlChannelClient == null)
        {
            Log.Info(_debugName.CreateCallerLog("Creating a new connection."));
            try
            {
                // Passing this gives the control channel access to the gateway logic.
                _controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
            }
            catch (IOException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {e.Message}."));
                return ProcessResult.Failed;
            }
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;
            _tokenAction = TokenActions.Login;
        }

        return ProcessApis(_controlChannelClient);
    }

    private bool ControlChannelConnected()
    {
        return _controlChannelClient != null && _controlChannelClient.Connection == Connection.Connected;
    }

    private ProcessResult ProcessApis(IControlChannelClient controlChannelClient)
    {
        // The login branch needs a connected channel. If the client is still connecting, both
        // branches are skipped and the method returns Success without sending anything.
        if (ControlChannelConnected() && _tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
        {
            ProcessResult processResult = HandleLoginRequest(controlChannelClient);
            // Aborted, which comes from an expired entitlement token, skips the logging and goes
            // straight to the check below. Failed and Continue return at once.
            if (processResult != ProcessResult.Aborted)
            {
                if (processResult == ProcessResult.Failed)
                {
                    Log.Info(_debugName.CreateCallerLog("Rejected the login request."));
                }
                if (processResult != ProcessResult.Success)
                {
                    return processResult;
                }
                Log.Info(_debugName.CreateCallerLog("Successfully logged in."));
            }

            // If no token arrived during the login, the login already carried the current tokens
            // and the machine goes idle. Otherwise it switches to Update and sends them in this
            // same pass.
            if (!_hasIncomingTokenDuringRequest)
            {
                _tokenAction = TokenActions.Nothing;
                return processResult;
            }
            _tokenAction = TokenActions.Update;
        }

        if (ControlChannelConnected() && _tokenAction == TokenActions.Update)
        {
            ProcessResult processResult = HandleUpdateTokensRequest(controlChannelClient);
            // Aborted here means there were no tokens to send. It falls through to Nothing.
            if (processResult != ProcessResult.Aborted)
            {
                if (processResult == ProcessResult.Failed)
                {
                    Log.Info(_debugName.CreateCallerLog("Rejected the update-tokens request."));
                }
                if (processResult != ProcessResult.Success)
                {
                    return processResult;
                }
                Log.Info(_debugName.CreateCallerLog("Successfully updated tokens."));
                // A token that arrived while the update was in flight leaves _tokenAction at
                // Update, as set by NewTokenArrived, so the next pass sends again.
                if (_hasIncomingTokenDuringRequest)
                {
                    return ProcessResult.Continue;
                }
            }
            _tokenAction = TokenActions.Nothing;
        }

        // Also returned when the channel is not connected yet and neither branch ran.
        return ProcessResult.Success;
    }

    private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
    {
        EntitlementTokenInfo? tokenInfo = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;
        DateTime? tokenExpiration = tokenInfo?.ExpirationTime;
        // A null expiration compares as false, so a site without an entitlement token still
        // proceeds to log in. The check uses local time.
        if (tokenExpiration < DateTime.Now)
        {
            Log.Warn(_debugName.CreateCallerLog("Entitlement Token has expired. Will renew."));
            _reconnectRetryTimer.Reset();
            // Asks the provider for a new entitlement token. Aborted then takes ProcessApis down
            // its no-login path.
            _tokenProvider.UpdateTokenId(tokenInfo!.Value.TokenId);
            return ProcessResult.Aborted;
        }

        if (_loginRequestHandler == null)
        {
            // Without a claims token no request is created and Continue is returned, so the login
            // is tried again on a later pass.
            if (!CreateLoginRequest(controlChannelClient, out _loginRequestHandler))
            {
                return ProcessResult.Continue;
            }
        }

        // The request is still in flight. It is polled again on the next Process call.
        if (!_loginRequestHandler!.ResultCollected())
        {
            return ProcessResult.Continue;
        }

        // The handler field is cleared before the result is read, so a Failed result is followed
        // by a fresh login request rather than a re-read of the old one.
        IControlChannelRequestHandler requestHandler = _loginRequestHandler;
        _loginRequestHandler = null;
        return requestHandler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
    }

    private bool CreateLoginRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler? requestHandler)
    {
        requestHandler = null;
        ClaimsToken? claimsToken = _tokenProvider.ClaimsToken;
        DeviceClaimsToken? deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
        EntitlementToken? entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

        // Only the claims token is required. The device claims and entitlement tokens may be null
        // and are passed to BeginLogin as they are.
        if (claimsToken == null)
        {
            _loginRequestHandler = null;
            return false;
        }

        Log.Info(_debugName.CreateCallerLog("Logging in."));
        // Cleared just before sending, so only tokens that arrive after this point mark the
        // request as stale.
        _hasIncomingTokenDuringRequest = false;
        requestHandler = controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
        return true;
    }

    private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
    {
        if (_updateTokensRequestHandler == null)
        {
            if (!CreateTokenUpdateRequest(controlChannelClient, out _updateTokensRequestHandler))
            {
                return ProcessResult.Aborted;
            }
        }

        if (!_updateTokensRequestHandler!.ResultCollected())
        {
            return ProcessResult.Continue;
        }

        IControlChannelRequestHandler requestHandler = _updateTokensRequestHandler;
        _updateTokensRequestHandler = null;
        return requestHandler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
    }

    private bool CreateTokenUpdateRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler? requestHandler)
    {
        requestHandler = null;
        // Expired tokens are sent as null, leaving the others to be updated alone.
        ClaimsToken? claimsToken = _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ? null : _tokenProvider.ClaimsToken;
        DeviceClaimsToken? deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
        EntitlementToken? entitlementToken = _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired ? null : _tokenProvider.GetEntitlementToken(_siteId);
        // The request is skipped only when all three tokens are unavailable, which
        // HandleUpdateTokensRequest reports as Aborted.
        if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
        {
            _updateTokensRequestHandler = null;
            return false;
        }

        Log.Info(_debugName.CreateCallerLog("Updating tokens."));
        // Cleared just before sending, for the same reason as in CreateLoginRequest.
        _hasIncomingTokenDuringRequest = false;
        requestHandler = controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
        return true;
    }
}
