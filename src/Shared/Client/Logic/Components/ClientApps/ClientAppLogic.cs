/*
 * Connects app events to one shared app store. Entitlement tokens and app source providers go to a
 * synchronizer, and triggered or cancelled apps from the action center go to an interaction
 * handler. The constructor builds both helpers around the same ClientAppStore, so the interaction
 * handler reads what the synchronizer writes. Process is meant to be called repeatedly: it runs at
 * most one kind of app synchronization per call, then always synchronizes interactions. Dispose
 * removes the three event subscriptions added in the constructor.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps.Interaction;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

public class ClientAppLogic : IDisposable
{
	private readonly IClientAppSourcesProvider      _appSourcesProvider;
	private readonly IActionCenter                  _actionCenter;
	private readonly ClientAppSynchronizer          _clientAppSynchronizer;
	private readonly AppInteractionHandler          _appInteractionHandler;
	private readonly ITokenProvider                 _tokenProvider;

	public ClientAppLogic(IClientAppSourcesProvider      appSourcesProvider,
	                      IUserActionInteractionProvider userActionInteractionProvider,
	                      IActionCenter                  actionCenter,
	                      ITokenProvider                 tokenProvider)
	{
		_appSourcesProvider = appSourcesProvider;
		_actionCenter       = actionCenter;
		_tokenProvider      = tokenProvider;

		// One store instance is handed to both helpers so that interactions act on the apps the
		// synchronizer keeps.
		var appStore          = new ClientAppStore();
		_clientAppSynchronizer = new (appStore, _actionCenter);
		_appInteractionHandler = new AppInteractionHandler(appStore, userActionInteractionProvider, actionCenter);

		_actionCenter.OnAppTriggered += HandleOnAppTriggered;
		_actionCenter.OnAppCancelled += HandleOnAppCancelled;
		_tokenProvider.OnEntitlementTokensUpdated += HandleOnEntitlementTokensUpdated;
	}

	public void Dispose()
	{
		_actionCenter.OnAppTriggered -= HandleOnAppTriggered;
		_actionCenter.OnAppCancelled -= HandleOnAppCancelled;
		_tokenProvider.OnEntitlementTokensUpdated -= HandleOnEntitlementTokensUpdated;
	}

	private void HandleOnAppTriggered(string id)
	{
		try
		{
			_appInteractionHandler.HandleAppPressed(id);
		}
		catch (InvalidDataException e)
		{
			Log.Error($"Could not parse incoming app interaction '{e.Message}' and id '{id}'");
		}
	}

	private void HandleOnAppCancelled(string id)
	{
		_appInteractionHandler.HandleAppCancelled(id);
	}

	public void ParseEntitlementToken(IEnumerable<SiteEntitlements>? entitlementTokens)
	{
		// Storing comes before synchronizing so the following SynchronizeApps sees the list just
		// passed in; a null list is forwarded as is.
		_clientAppSynchronizer.StoreInitialList(entitlementTokens);
		_clientAppSynchronizer.SynchronizeApps();
	}

	private void HandleOnEntitlementTokensUpdated(AuthorizationData authorizationData)
	{
		ParseEntitlementToken(authorizationData.SiteEntitlements);
	}

	public void Process()
	{
		// A provider change takes precedence, so a pending initial-list update is not handled by
		// the else branch in the same call.
		if (_appSourcesProvider.AppSourceProvidersChanged(out var appSourceProviders))
		{
			_clientAppSynchronizer.SynchronizeAppList(appSourceProviders?.ToList());
		}
		else if (_clientAppSynchronizer.InitialListUpdated)
		{
			_clientAppSynchronizer.SynchronizeApps();
		}

		_appInteractionHandler.SynchronizeInteractions();
	}
}
