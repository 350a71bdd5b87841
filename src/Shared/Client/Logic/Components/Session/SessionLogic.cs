/*
 * Runs one profile's session as a state machine that moves from idle to logging in, to logged in,
 * to disconnecting, and back to logging in. PrepareState and DiscardState build and release the
 * connected sub-logics: site status, device network, VPN driver, user actions, sites, client apps
 * and controller. A logout request is stored in _queuedState and only applied at the start of the
 * next Process call. Token, session detail, update and network events write into shared fields
 * such as the client settings, the pending consumables in _loginData and the last network activity
 * time, which EvaluateIdleTimeout reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Site = Shared.Client.Vpn.Site;

namespace Shared.Client.Logic.Components.Session;

public class SessionLogic : IStateLogic, ISessionLogic
{
	/// <summary>
	/// The numbers in the comments are the underlying enum values. The value itself comes from the
	/// sites logic in GetConnectedSites.
	/// </summary>
	public enum ConnectedSitesStatus
	{
		None,    //0
		Partially, //1
		All,       //2
	}

	private ControllerDefinedClientSettings _clientSettings;
	private string _helpUrl;
	private VpnDriverLogic _vpnDriverLogic;
	private ControllerLogic _controllerLogic;
	private LoginLogic _loginLogic;
	private UserActionLifeCycleLogic _userActionLifeCycleLogic;
	private SitesLogic _sitesLogic;
	private SiteStatusProvider _siteStatusProvider;

	private readonly StatusProvider _statusProvider;
	private readonly ITokenProvider _tokenProvider;
	private readonly DeviceClaimsHandler _deviceClaimsHandler;
	private readonly LoginLogicFactory _loginLogicFactory;
	private readonly ConnectedLogicFactory _connectedLogicFactory;
	private readonly IVersionUpdateLogic _versionUpdateLogic;

	private readonly ICertificateProvider _certificateProvider;

	private readonly Shared.Client.App.Interfaces.ISettingsManager _settingsManager;
	private readonly Shared.Client.App.Interfaces.ISecureStorage _secureStorage;
	private readonly Shared.Client.App.Interfaces.IPlatformTools _platformTools;

	private readonly ClientType _clientType;
	private readonly ControllerApi _controllerApi;

	/// <summary>
	/// Shared with the login and connected factories. While no user action logic exists, it also
	/// holds consumables that PrepareState later hands over.
	/// </summary>
	private readonly LoginData _loginData;
	private IDeviceNetworkLogic _deviceNetworkLogic;
	private ClientAppLogic _clientAppLogic;
	/// <summary>
	/// Set by Logout and passed once to the login logic in ProcessLoggingIn, which then clears it.
	/// </summary>
	private ErrorMessage _logoutErrorMessage;
	private bool _removeCredentialsOnLogout;
	private bool _shouldAutoLogin;
	/// <summary>
	/// Set at the start of Dispose so that a token update arriving during teardown skips triggering
	/// a version update.
	/// </summary>
	private bool _disposing;
	private SessionLogicState _internalState;
	/// <summary>
	/// Holds a requested state until Process applies it through UpdateToQueuedState.
	/// </summary>
	private SessionLogicState _queuedState;

	public ConnectionStatus ConnectionStatus
	{
		get => _internalState.ConnectionStatus;
	}
	public IActionCenter ActionCenter { get; }
	public SessionDetailsHandler SessionDetailsHandler { get; }

	/// <summary>
	/// Reports false whenever no site status provider exists, which is before the first logged-in
	/// state and after DisconnectingState is discarded.
	/// </summary>
	public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;

	public Profile Profile { get; }

	public DateTimeOffset UnavailableAt { get; set; }

	public ControllerDefinedClientSettings ClientSettings
	{
		get => _clientSettings;
		// Every assignment pushes the current state to the status provider, even when the value is
		// unchanged.
		private set
		{
			Log.Debug("New client settings from controller.");
			_clientSettings = value;
			_statusProvider.SendCurrentState();
		}
	}

	public string HelpUrl
	{
		get => _helpUrl;
		private set
		{
			_helpUrl = value;
			_statusProvider.SendCurrentState();
		}
	}

	/// <summary>
	/// Builds a new identifier on every access from the CA certificate's lowercase SHA-256
	/// thumbprint and the controller URL host.
	/// </summary>
	private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier =>
		new() { CaFingerprint = _certificateProvider.CaCertificate.GetSha256ThumbprintLower(), UrlHost = _loginData.ControllerUrl.Url.Host };

	public LogicStatus Status
	{
		get
		{
			// A working VPN driver wins. Otherwise the result is Idle only when the sites logic is
			// idle, and every other sites status counts as Working.
			if (_vpnDriverLogic.Status == LogicStatus.Working)
			{
				return LogicStatus.Working;
			}

			return _sitesLogic.Status == LogicStatus.Idle ? LogicStatus.Idle : LogicStatus.Working;
		}
	}

	#region Network activity for automatic logout

	private readonly object _networkActivityLock = new();
	/// <summary>
	/// Starts at construction time. It is reset when the logged-in state is prepared and moved back
	/// by HandleNetworkIdleStatus.
	/// </summary>
	private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;

	#endregion
	public SessionLogic(ActionCenter actionCenter,
		Profile profile,
		ITokenProvider tokenProvider,
		DeviceClaimsHandler deviceClaimsHandler,
		LoginLogicFactory loginLogicFactory,
		ConnectedLogicFactory connectedLogicFactory,
		App.Configuration.AppConfiguration appConfig,
		IVersionUpdateLogic versionUpdateLogic,
		StatusProvider statusProvider,
		SessionDetailsHandler sessionDetailsHandler,
		ICertificateProvider certificateProvider,
		bool shouldAutoLogin,
		ClientType clientType,
		ControllerApi controllerApi)
	{
		ActionCenter = actionCenter;
		_internalState = new IdleState(logic: this);
		Profile = profile;

		_tokenProvider = tokenProvider;
		_deviceClaimsHandler = deviceClaimsHandler;
		_loginLogicFactory = loginLogicFactory;
		_connectedLogicFactory = connectedLogicFactory;
		_versionUpdateLogic = versionUpdateLogic;
		_statusProvider = statusProvider;
		_certificateProvider = certificateProvider;
		_settingsManager = appConfig.SettingsManager;
		_secureStorage = appConfig.SecureStorage;
		_platformTools = appConfig.PlatformTools;
		SessionDetailsHandler = sessionDetailsHandler;

		_shouldAutoLogin = shouldAutoLogin;

		_clientType = clientType;
		_controllerApi = controllerApi;
		_loginData = new LoginData { ControllerUrl = profile.ControllerUrl, IdentityProvider = profile.IdentityProvider };

		// Each subscription made here has a matching unsubscription in Dispose. Keep the two lists
		// in step when adding handlers.
		ActionCenter.OnAppShortcutLaunched += HandleAppShortcutLaunched;

		tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
		tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
		tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokens;
		tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdated;

		SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
		SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;
		_controllerApi.OnForceProfileSettings += HandleForceProfileSettings;
		
		_versionUpdateLogic.UpdateStateChanged += HandleUpdateStateChanged;
		// A NetworkInformationException from subscribing is only logged, so the session still
		// constructs. Network address changes are then not observed.
		try
		{
			NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
		}
		catch (NetworkInformationException e)
		{
			Log.Warn($"Failed to add network address change listener: {e.GetMessage()}");
		}

		_deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;

		// Construction ends by requesting the move from the initial IdleState to LoggingInState.
		// UpdateInternalState only applies it if the idle state accepts the transition.
		UpdateInternalState(new LoggingInState(logic: this));
	}

	public void Dispose()
	{
		Log.Debug("Begin dispose");

		// Set before anything is unsubscribed or disposed, so handlers that still run can see that
		// teardown has begun.
		_disposing = true;

		ActionCenter.OnAppShortcutLaunched -= HandleAppShortcutLaunched;

		_tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
		_tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
		_tokenProvider.OnEntitlementTokensUpdated -= SessionDetailsHandler.OnNewEntitlementTokens;
		_tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdated;

		SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
		SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;

		_versionUpdateLogic.UpdateStateChanged -= HandleUpdateStateChanged;

		_deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;

		_controllerApi.OnForceProfileSettings -= HandleForceProfileSettings;

		try
		{
			NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;
		}
		catch (NetworkInformationException e)
		{
			Log.Debug($"Failed to remove network address change listener: {e.GetMessage()}");
		}

		// Sub-logics are disposed null-conditionally because which of them exist depends on the
		// state the session was in.
		_logoutErrorMessage = null;
		_controllerLogic?.Dispose();
		_loginLogic?.Dispose();
		_userActionLifeCycleLogic?.Dispose();
		_sitesLogic?.Dispose();
		_clientAppLogic?.Dispose();
		_siteStatusProvider?.Dispose();
		_vpnDriverLogic?.Dispose();

		Log.Debug("Dispose finished");
	}

	public void Suspend(bool byPolicy = false)
	{
		// When disconnected there is nothing to suspend. _sitesLogic, _vpnDriverLogic and
		// _clientAppLogic are used below without null checks.
		if (ConnectionStatus.IsDisconnected())
		{
			//Nothing to do. _siteStatusProvider doesn't exist
			return;
		}

		if (_siteStatusProvider != null)
		{
			_siteStatusProvider.Suspended = true;
		}

		SessionDetailsHandler.Suspend(byPolicy);

		Time currentTime = Time.GetTimeInSecondsSinceStart();
		// Passing an empty site list marked as changed makes the sites logic drop every site. The
		// VPN driver and client apps then run once so the removal takes effect immediately,
		// because ProcessSubLogic stops early while suspended.
		_sitesLogic.SynchronizeSites(new Sites.Types.Sites(), true, currentTime);
		ProcessVpnDriver(currentTime);
		_clientAppLogic.Process();
	}

	public void Resume()
	{
		// The session shows as connecting until the status is updated again. UpdateSiteConfig lets
		// the next ProcessSubLogic pick up sites through GetSitesOnChange.
		_internalState.ConnectionStatus = ConnectionStatus.Connecting;
		_controllerLogic.ResetDeviceClaimUpdateTimer();
		SessionDetailsHandler.Resume();

		if (_siteStatusProvider != null)
		{
			_siteStatusProvider.Suspended = false;
			_siteStatusProvider.UpdateSiteConfig();
		}
	}

	public void PortalBannerShown()
	{
		SessionDetailsHandler.OnPortalBannerShown();
	}

	public void HandleProfileConfigurationChanged(Func<Task> applyProfileConfiguration)
	{
		// The configuration delegate is wrapped as a consumable, so it waits in _loginData until
		// user action logic exists, or is consumed at once if it already does.
		AddConsumable(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
	}

	public void AbortPendingUserActions(Type type)
	{
		_userActionLifeCycleLogic?.RemoveRequests(type);
	}

	public ConnectedSitesStatus GetConnectedSites()
	{
		return _sitesLogic.GetConnectedSites();
	}

	public void EvaluateIdleTimeout(int userSecondsIdle, Time currentTime)
	{
		// Applies only while connected or suspended, and only if the authentication data carries a
		// positive InactivityTimeoutMinutes.
		if ((!_internalState.ConnectionStatus.IsDisconnected() || IsSuspended) &&
			_tokenProvider.AuthenticationData is { InactivityTimeoutMinutes: > 0 })
		{
			var inactivityTimeoutSeconds = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;

			// The comparison is strict. For example, 15 minutes gives 900 seconds, so 900 idle
			// seconds keep the session and 901 sign it out.
			if (userSecondsIdle > inactivityTimeoutSeconds)
			{
				Log.Info(
					$"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");
				IdleTimeoutLogout(currentTime);
			}
			else if (_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
			{
				// Network idleness is measured from _lastNetworkActivity. If the driver reported
				// 100 idle seconds and 850 more seconds pass, the measure is 950, which exceeds
				// 900 and signs the session out.
				double actualSecondsIdle;
				lock (_networkActivityLock)
					actualSecondsIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;

				if (actualSecondsIdle > inactivityTimeoutSeconds)
				{
					Log.Info($"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
					         $"for {actualSecondsIdle:F0} seconds.");
					IdleTimeoutLogout(currentTime);
				}
			}
		}
	}

	/// <summary>
	/// This only records the request. The actual disconnect starts in the next Process call. A
	/// second call before then overwrites the stored flags and error message.
	/// </summary>
	public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
	{
		Log.Debug($"Logout request with '{removeCredentials}'");

		_removeCredentialsOnLogout = removeCredentials;
		_logoutErrorMessage = errorMessage;
		_queuedState = new DisconnectingState(logic: this);
	}

	public bool IsControllerReachable(CancellationToken cancellationToken)
	{
		try
		{
			// Task.Wait wraps failures in AggregateException, so only an initialization failure
			// caused by an IOException maps to false, stamping UnavailableAt and cleaning up the
			// API. Other failures, and cancellation, propagate to the caller.
			var initializeTask = Task.Run(
				() => { _controllerApi.Initialize(_loginData.ControllerUrl, _certificateProvider.CaCertificate); },
				cancellationToken);
			initializeTask.Wait(cancellationToken);
		}
		catch (AggregateException e) when (e.InnerException is IOException)
		{
			UnavailableAt = DateTimeOffset.UtcNow;
			_controllerApi.CleanUp();
			return false;
		}

		return true;
	}

	private void HandleForceProfileSettings(ProfileSettingsContract profileSettings)
	{
		_statusProvider.NotifyOnProfileConfigurationsUpdated(profileSettings, ConfiguringCollectiveIdentifier, true);
	}

	private void UpdateAvailableSites()
	{
		// Each site is enriched from its entitlement token by name. A site without a token gets
		// null short name and description and an entitlement count of 0.
		var sites = _sitesLogic.GetSites().ConvertAll(site =>
		{
			var token = _tokenProvider.GetEntitlementToken(site.Name);
			return site with
			{
				ShortName = token?.SiteInfo.ShortName,
				Description = token?.SiteInfo.Description,
				EntitlementCount = token?.SiteEntitlements.Entitlements.Count ?? 0
			};
		});
		SessionDetailsHandler.UpdateSites(sites);
	}

	/// <summary>
	/// This is the internal counterpart of the public Logout. It turns off auto login for the next
	/// LoggingInState, clears tokens and unpauses the platform tools.
	/// </summary>
	private void Logout()
	{
		Log.Info("Logging out from gateways and cleaning up.");
		_shouldAutoLogin = false;
		_tokenProvider.CleanUp();
		_platformTools.Pause = false;
		Log.Info("Logout done.");
	}

	/// <summary>
	/// Removes the client certificate for the controller, the stored credentials and the identity
	/// provider's OIDC refresh token. It is only called when credentials are to be removed.
	/// </summary>
	private void ClearLoginSettings()
	{
		Log.Info("Removing VPN certificate.");
		_certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);

		Log.Info("Removing credentials.");
		_secureStorage.RemoveCredentials(_settingsManager.Profile);

		Log.Info("Removing OIDC refresh token.");
		_secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
	}

	private void HandleDeviceClaimsNeedUpdate()
	{
		_controllerLogic.ResetDeviceClaimUpdateTimer();
		// Marking the entitlement tokens expired makes the token provider treat them as needing
		// renewal. An IP address change only marks them Expiring.
		_tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
	}

	private void HandleNetworkSuspend()
	{
		Suspend(byPolicy: true);
	}

	private void HandleNetworkResume()
	{
		Resume();
	}

	private void HandleIpAddressChange()
	{
		_controllerLogic.ResetRetryTimer();
		_controllerLogic.ResetDeviceClaimUpdateTimer();
		_tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
	}

	private void HandleUpdateStateChanged(UpdateClientResult updateResult)
	{
		// Only the newest update result stays in the pending list. When user action logic exists,
		// the new consumable goes to it directly instead.
		_loginData.Consumables.RemoveAll(consumable => consumable is UpdateClientConsumable);
		UpdateClientConsumable consumable = new(updateResult);
		AddConsumable(consumable);
	}

	private void AddConsumable(IConsumable consumable)
	{
		// After DiscardState clears _userActionLifeCycleLogic on leaving the logged-in state,
		// consumables collect in _loginData again.
		if (_userActionLifeCycleLogic == null)
		{
			_loginData.Consumables.Add(consumable);
		}
		else
		{
			_userActionLifeCycleLogic.Consume(consumable);
		}
	}

	private void HandleAppShortcutLaunched(string uri, string source, bool succeeded)
	{
		// Only failed shortcut launches produce a consumable. It is dropped when no user action
		// logic exists.
		if (!succeeded)
		{
			_userActionLifeCycleLogic?.Consume(new UnsupportedShortcutConsumable(source));
		}
	}

	private void HandleSessionDetailsUpdated()
	{
		_statusProvider.SendCurrentState();
	}

	private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
	{
		_sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
	}

	private void HandleNetworkAddressChanged(object sender, EventArgs args)
	{
		// Address changes before login are ignored because the device network logic is only
		// created in the logged-in state.
		if (_internalState is not LoggedInState)
		{
			Log.Debug("Ignoring network change because we haven't logged in yet.");
			return;
		}

		_deviceNetworkLogic?.ResetTimeout(3);
	}

	private void HandleNetworkIdleStatus(uint secondsIdle)
	{
		lock (_networkActivityLock)
		{
			// Turns an idle duration into a timestamp. For example, 30 idle seconds means the last
			// activity was 30 seconds before now. The lock is shared with EvaluateIdleTimeout and
			// PrepareState.
			_lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
		}
	}

	private void IdleTimeoutLogout(Time currentTime)
	{
		var rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;

		// Credentials are kept if the app setting keeps them or the identity provider has
		// remember-me set. Otherwise the idle logout removes them.
		var keepCredentials = _statusProvider.AppSettings.KeepCredentials |
		                      rememberMe;

		Logout(removeCredentials: !keepCredentials,
			errorMessage: new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));

		// While suspended, Process runs at once so the queued DisconnectingState is applied
		// without waiting for the next call.
		if (IsSuspended)
		{
			Process(currentTime);
		}
	}

	private void HandleEntitlementTokenUpdated(AuthorizationData authorizationData)
	{
		_deviceNetworkLogic?.ResetTimeout();

		// Profile settings are forwarded for every client type except Web, Connector and Sso. They
		// are forced when the settings say Force or the client is Headless.
		if (_clientType
		    is not (ClientType.Web
		    or ClientType.Connector
		    or ClientType.Sso))
		{
			var force = authorizationData.ProfileSettings is { Force: true }
			            || _clientType == ClientType.Headless;
			_statusProvider.NotifyOnProfileConfigurationsUpdated(
				authorizationData.ProfileSettings, 
				ConfiguringCollectiveIdentifier,
				force);
		}
		else if (authorizationData.ProfileSettings is { ControlledByAdmin: true })
		{
			Log.Info("Client type doesn't support profile configuration. Disregarding.");
		}

		// The settings are read from the token provider's current AuthorizationData, not from the
		// argument. Each property setter resends the current state.
		ClientSettings = _tokenProvider.AuthorizationData.ClientSettings;
		HelpUrl = _tokenProvider.AuthorizationData.HelpUrl;
		_settingsManager.UiControllerSettings = UiControllerSettingsContract.FromControllerSettings(ClientSettings);

		if (_clientSettings != null)
		{
			if (_clientSettings.KeepMeSignedIn == Toggle.Disabled)
			{
				Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
				_secureStorage.RemoveCredentials(_settingsManager.Profile);
			}

			// Toggle.Show leaves the user's choice alone, while Enabled or Disabled overwrite the
			// auto SAML and auto start settings.
			if (_clientSettings.SamlAutoSignIn != Toggle.Show)
			{
				_statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
			}

			if (_clientSettings.AutoStart != Toggle.Show)
			{
				_statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
			}
		}

		Log.Trace("Client auto-update URL '" + authorizationData.ClientUpdateUrl + "'");
		// A version update is triggered only for a non-empty update URL and only while the session
		// is not being disposed.
		if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
		{
			return;
		}

		if (_disposing)
		{
			Log.Debug("Skipping auto-update because disposing");
			return;
		}

		Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");
		_versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate);
	}

	public void HandleConnectionStatusChanged()
	{
		_statusProvider.SendCurrentState();
	}

	public void Process(Time currentTime)
	{
		// A queued state, such as a logout request, is applied first so it takes effect in this
		// same call.
		UpdateToQueuedState();
		try
		{
			_internalState.Process(currentTime);
		}
		catch (InvalidOperationException ex)
		{
			Log.Warn("InvalidOperationException in Session Process: " + ex.Message);
			_controllerLogic?.Dispose();
			_loginLogic?.Dispose();
		}
	}

	/// <summary>
	/// Wrap each logic classes that needs updating. Used by LoggedInState.
	/// </summary>
	/// <param name="currentTime"></param>
	internal void ProcessSubLogic(Time currentTime)
	{
		if (!_platformTools.ShouldIBeRunning)
		{
			return;
		}

		// The device network logic runs even while suspended, since its suspend and resume events
		// are what change that status. Everything after it is skipped while suspended.
		_deviceNetworkLogic.Process(currentTime);
		if (IsSuspended)
		{
			return;
		}

		_userActionLifeCycleLogic.Process();
		_controllerLogic.Process(currentTime);

		ProcessVpnDriver(currentTime);

		// The sites are synchronized every call. The flag tells the sites logic whether the
		// provider's list actually changed.
		bool hasSitesChanged = _siteStatusProvider.GetSitesOnChange(out Sites.Types.Sites sites);
		_sitesLogic.SynchronizeSites(sites, hasSitesChanged, currentTime);
		_clientAppLogic.Process();

		// Runs last so the session details show the sites as they are after this pass.
		UpdateAvailableSites();
	}

	private void ProcessVpnDriver(Time currentTime)
	{
		try
		{
			_vpnDriverLogic.Process(currentTime);
		}
		catch (ApiVersionIncompatibleException e)
		{
			Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
		}
		catch (VpnDriverMalfunctionException e)
		{
			Log.Error("Error in TUN driver. Error: " + e.Message);
			Logout(removeCredentials: false, errorMessage: new ErrorMessage(e.Message));
		}
	}

	internal void ProcessLoggingIn(Time currentTime)
	{
		// The stored logout error and credential flag are handed to the login logic, then the
		// error is cleared so it is passed only once.
		var hasLoggedIn = _loginLogic.Process(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);
		_logoutErrorMessage = null; //Clear content immediately as it's an error that was shown already.
		if (!hasLoggedIn)
		{
			return;
		}

		Log.Debug($"Login finished.");

		// After a successful login, the device network, VPN driver and other sub-logic run
		// immediately instead of waiting for the next Process call.
		UpdateInternalState(new LoggedInState(
			logic: this,
			timeout: _settingsManager.TimeoutSettings.ConnectingStatusTimeout));
		_deviceNetworkLogic?.Process(currentTime);
		ProcessVpnDriver(currentTime);
		ProcessSubLogic(currentTime);
	}

	internal void ProcessDisconnecting()
	{
		Log.Info("Disconnecting.");
		// Removing credentials also clears cookies, the remember-me setup and any certificate pin
		// of a certificate identity provider.
		if (_removeCredentialsOnLogout)
		{
			ClearLoginSettings();
			_platformTools.ClearCookies();
			_statusProvider.AppSettings.Setup.ClearRememberMe();
			(Profile.IdentityProvider as IdentityProviders.CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
		}

		Logout();
		// The controller's keep-me-signed-in policy is carried into the login data used by the
		// next login attempt.
		_loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;
		ActionCenter.CleanUp();
		SessionDetailsHandler.CleanUp();

		// Profile configurations from disk are applied before the state returns to LoggingInState.
		// The selected profile is refreshed after that.
		_statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
		UpdateInternalState(new LoggingInState(logic: this));
		_statusProvider.SetupLogic.RefreshSelectedProfileAsync();
		Log.Debug($"Disconnect complete, internal state '{_internalState}'");
	}

	public void PrepareState(IInternalState internalState)
	{
		Log.Debug("Prepare state '" + internalState.PrintClassName() + "'");

		switch (internalState)
		{
			case LoggingInState:
				_loginLogic = _loginLogicFactory.Create(_loginData, _shouldAutoLogin,
					keepActionData: _clientType == ClientType.Sso);
				break;
			case LoggedInState:
				{
					// The order matters. The site status provider is created first because the
					// device network, VPN driver, sites and controller logic take it, and user
					// action logic comes before the sites, client app and controller logic that
					// use it.
					_siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);
					_deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
					_deviceNetworkLogic.Initialize();
					_deviceNetworkLogic.OnSuspend += HandleNetworkSuspend;
					_deviceNetworkLogic.OnResume += HandleNetworkResume;
					_deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;

					_vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
					_vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;
					// Resets the network activity time so the network idle timeout starts fresh
					// for this login.
					lock (_networkActivityLock)
					{
						_lastNetworkActivity = DateTimeOffset.UtcNow;
					}

					_userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
					// Consumables that arrived before login are handed over here.
					_userActionLifeCycleLogic.Consume(_loginData.Consumables);
					_sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic, _siteStatusProvider);
					_clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic, _userActionLifeCycleLogic);
					_clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);
					_controllerLogic =
						_connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic, _siteStatusProvider);
					_controllerLogic.OnLogout += Logout;
					// Runs after every consumer of the site status provider has been created.
					_siteStatusProvider.UpdateSiteConfig();
					break;
				}
		}
	}

	public void DiscardState(IInternalState internalState)
	{
		Log.Debug("Discard state '" + internalState.PrintClassName() + "'");

		switch (internalState)
		{
			case LoggingInState:
				_loginLogic = null;
				break;
			// Teardown is staged. Leaving the logged-in state releases only the controller and
			// user action logic, and the device network, VPN driver, site status, sites and client
			// app logic remain until DisconnectingState is discarded.
			case LoggedInState:
				_controllerLogic.Dispose();
				_userActionLifeCycleLogic.Dispose();
				_userActionLifeCycleLogic = null;
				_controllerLogic.OnLogout -= Logout;
				_vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
				break;
			case DisconnectingState:
				_deviceNetworkLogic.OnSuspend -= HandleNetworkSuspend;
				_deviceNetworkLogic.OnResume -= HandleNetworkResume;
				_deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
				_deviceNetworkLogic = null;

				_vpnDriverLogic.Dispose();
				_vpnDriverLogic = null;

				_siteStatusProvider.Dispose();
				_siteStatusProvider = null;

				_sitesLogic.Dispose();
				_sitesLogic = null;

				_clientAppLogic.Dispose();
				_clientAppLogic = null;
				break;
		}
	}

	public void LogExtraInfo(string systemTempDir)
	{
		//Export entitlements.json
		string entitlementJson =
			Serializer.ToJson(SessionDetailsHandler.GetEntitlementsContracts(), Serializer.IndentedJson);
		// Writes the entitlement contracts as indented JSON into the given directory, overwriting
		// any existing entitlements.json.
		File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), entitlementJson);
		_vpnDriverLogic?.LogExtraInfo();
	}

	private void UpdateToQueuedState()
	{
		if (_queuedState == null)
		{
			return;
		}

		Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
		UpdateInternalState(_queuedState);
		// The queued state is cleared even if the transition was rejected, so a rejected logout is
		// not retried.
		_queuedState = null;
	}

	private void UpdateInternalState(SessionLogicState newState)
	{
		// The current state decides whether the transition is allowed. On refusal nothing changes
		// and nothing is logged.
		if (!_internalState.DoTransition(newState))
		{
			return;
		}

		// Logged before the assignment so that the message still names the previous state.
		Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
		_internalState = newState;
	}
}
