/*
 * Forces the gateway to reconnect when the VPN disconnect event names this provider's site. It
 * subscribes in the constructor and must be disposed to unsubscribe. Until then the site status
 * provider holds a reference to it, and it keeps reacting to disconnects.
 */
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelStatusProvider : IDisposable
{
	private readonly IGatewayLogic      _gatewayLogic;
	private readonly string             _siteId;
	private readonly string             _debugName;
	private readonly ISiteStatusProvider _siteStatusProvider;

	public ControlChannelStatusProvider(string siteId,
	                                    string debugName,
	                                    IGatewayLogic gatewayLogic,
	                                    ISiteStatusProvider siteStatusProvider)
	{
		_siteId             = siteId;
		_debugName          = debugName;
		_gatewayLogic       = gatewayLogic;
		_siteStatusProvider = siteStatusProvider;

		_siteStatusProvider.OnVpndDisconnected += HandleSiteDisconnected;
	}

	public void Dispose()
	{
		_siteStatusProvider.OnVpndDisconnected -= HandleSiteDisconnected;
	}

	private void HandleSiteDisconnected(string siteId)
	{
		// Events for other sites are ignored; the string comparison is exact and case-sensitive.
		if (_siteId != siteId)
		{
			return;
		}

		Log.Info(_debugName.CreateCallerLog("Site connection lost"));
		_gatewayLogic.ForceReconnect();
	}
}
