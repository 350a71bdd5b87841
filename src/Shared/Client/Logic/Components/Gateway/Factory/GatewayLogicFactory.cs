/*
 * Builds a GatewayLogic for one gateway of one site, using the entitlement token that the token
 * provider currently holds for that site. The site and gateway are looked up by name. The token's
 * API version goes into a new ControlChannelFactory, together with the shared communication,
 * remedy, site status, token and log services. A retry timer is also created, and all of it is
 * handed to the GatewayLogic. GetNumberOfGateways makes the same site lookup and only counts the
 * gateways.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.Gateway.Factory;

public class GatewayLogicFactory : IGatewayLogicFactory
{
    private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly LogPackageHandler _logPackageHandler;

    public GatewayLogicFactory(
        ITextMessageCommunicationFactory vpnCommunicationFactory,
        ITokenProvider tokenProvider,
        IDeviceClaimsTokenConsumer deviceTokenConsumer,
        ISiteStatusProvider siteStatusProvider,
        IRemedyConsumer remedyConsumer,
        LogPackageHandler logPackageHandler)
    {
        _vpnCommunicationFactory = vpnCommunicationFactory;
        _tokenProvider = tokenProvider;
        _deviceTokenConsumer = deviceTokenConsumer;
        _siteStatusProvider = siteStatusProvider;
        _remedyConsumer = remedyConsumer;
        _logPackageHandler = logPackageHandler;
    }

    public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource)
    {
        // The site is matched by comparing the token's SiteInfo.Name with siteId. If there is no
        // authorization data, no matching site or no gateway with that name, gatewayInfo ends up
        // null and no logic is built.
        EntitlementToken? entitlementToken = _tokenProvider.AuthorizationData?.Tokens.Find((token) => token.SiteInfo.Name == siteId);
        var gatewayInfo = entitlementToken?.SiteInfo.Gateways.Find((gateway) => gateway.Name == gatewayName);
        if (gatewayInfo == null) { return null; }

        // entitlementToken cannot be null here, because a non-null gatewayInfo could only come
        // from it.
        ControlChannelFactory controlChannelFactory = new ControlChannelFactory(entitlementToken!.SiteInfo.ApiVersion, siteId, gatewayName, debugName,
                                                                   _vpnCommunicationFactory, _remedyConsumer, _siteStatusProvider, _tokenProvider, clientAppSource,
                                                                   _logPackageHandler);
        // The timer is created in Inactive behavior. The GatewayLogic's Process call only does
        // work once this timer reports a timeout.
        var increasingRetryTimer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);
        Log.Info(debugName.CreateCallerLog($"Connected to '{gatewayName}'"));

        return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory, _tokenProvider, _deviceTokenConsumer, increasingRetryTimer);
    }

    public int GetNumberOfGateways(string siteId)
    {
        // A missing authorization data object or an unknown site both give 0 rather than an error.
        var gatewayCount = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId)?.SiteInfo.Gateways.Count;
        return gatewayCount ?? 0;
    }
}
