/*
 * Implements the remedy-event callbacks by routing them to the rest of the client for one site.
 * The four remedy kinds go to the remedy consumer together with a single shared
 * ConsumableProperties instance. Token renewal, token revocation and session removal all become
 * UpdateTokenId calls on the token provider. App updates replace the site's client app list, and
 * log requests save a log package and hand its path to the token provider.
 */
namespace Shared.Client.Logic.Components.ControlChannel;

using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

public class ControlChannelReceiver : IControlChannelRemedyEvents
{
    private readonly string _siteId;
    private readonly string _debugName;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly ITokenProvider _tokenProvider;
    private readonly ClientAppSource _clientAppSource;
    private readonly LogPackageHandler _logPackageHandler;
    /// <summary>
    /// Created once per receiver, so every remedy consumed through this instance receives the same
    /// properties object.
    /// </summary>
    private readonly ConsumableProperties _remedyProps = new();

    public ControlChannelReceiver(string siteId, string debugName, IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
    {
        _siteId = siteId;
        _debugName = debugName;
        _remedyConsumer = remedyConsumer;
        _tokenProvider = tokenProvider;
        _clientAppSource = clientAppSource;
        _logPackageHandler = logPackageHandler;
    }

    public void HandleDisplayMessage(RemedyDisplayMessage displayMessage)
    {
        Log.Info($"Display Message remedy action is received by '{_debugName}'. {displayMessage}");
        _remedyConsumer.Consume(displayMessage, _remedyProps);
    }

    public void HandleOtp(RemedyOtp otp)
    {
        Log.Info($"OTP remedy action is received by '{_debugName}'. {otp}");
        _remedyConsumer.Consume(otp, _remedyProps);
    }

    public void HandleReason(RemedyReason reason)
    {
        Log.Info($"Reason remedy action is received by '{_debugName}'. {reason}");
        _remedyConsumer.Consume(reason, _remedyProps);
    }

    public void HandleEnterPassword(RemedyEnterPassword enterPassword)
    {
        Log.Info($"Password remedy action is received by '{_debugName}'. {enterPassword}");
        _remedyConsumer.Consume(enterPassword, _remedyProps);
    }

    public void HandleTokenRevocation(TokenRevocation tokenRevocation)
    {
        Log.Info($"Token revocation for [{tokenRevocation.TokenId}] is received by '{_debugName}'. Will update the token.");
        _tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
    }

    public void HandleTokenRenewal(TokenRenewal tokenRenewal)
    {
        Log.Info($"Token renewal for [{tokenRenewal.TokenId}] is received by '{_debugName}'. Will update the token.");
        _tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
    }

    public void HandleSessionRemoved(SessionRemoved reason)
    {
        // The notification carries no token ID, so the current claims token's ID is used, with
        // zero as the time left.
        var tokenId = _tokenProvider.ClaimsToken.Info.TokenId;
        Log.Info($"Session removed for [{tokenId}] is received by '{_debugName}'. Will update the token if not logging out.");
        _tokenProvider.UpdateTokenId(tokenId, 0);
    }

    public void HandleAppUpdate(AppsContract appsContract)
    {
        // If no entitlement exists for this site, the update is dropped with a warning and the
        // previous app list stays in place.
        var entitlement = _tokenProvider.GetEntitlementToken(_siteId);
        if (entitlement == null)
        {
            Log.Warn(_debugName.CreateCallerLog($"Could not find entitlement for site with id '{_siteId}'"));
            return;
        }

        var site = entitlement.SiteInfo;
        _clientAppSource.ClientApps = ClientAppParser.ParseSiteApps(site.Name, site.ShortName, appsContract);
    }

    public void HandleSendLogs(string id, string hostname)
    {
        Log.Info($"Sends logs received by '{ _debugName }'.");
        // SaveLogs runs on the thread pool while this thread blocks until it finishes. GetResult
        // rethrows the original exception unwrapped, and ControlChannelClientRpcService.SendLogs
        // turns it into an RPC error.
        Task.Run(() =>
        {
            var logsPath = _logPackageHandler.SaveLogs();
            // A single tuple assignment passes the debug name, request ID, host name and saved
            // path to the token provider together.
            _tokenProvider.SendLogs = (_debugName, id, hostname, logsPath);
        }).GetAwaiter().GetResult();
    }
}
