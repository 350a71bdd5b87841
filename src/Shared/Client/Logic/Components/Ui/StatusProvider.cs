/*
 * Links the UI layer to the current session. It forwards UI commands such as logout, suspend,
 * profile switching and settings changes to SessionCollectionLogic, SetupLogic and the settings
 * stores, and re-raises session and action-center events as its own events. Session-dependent
 * properties read through CurrentSessionLogic and fall back to defaults when no session is active.
 * HandleSessionChanging moves its handlers from the old session's action center to the new one, so
 * subscribers see one stable source. SessionCollectionLogic must be assigned before logout,
 * suspend, ready or profile-selection calls.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Ui
{
    public class StatusProvider : IActionCenterConsumer
    {
        private readonly LogPackageHandler _logPackageHandler;

        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        public readonly AppSettings AppSettings;
        /// <summary>
        /// Set when a web-profile reload is requested while the connection is not idle. Logout
        /// consumes the flag and runs the reload then.
        /// </summary>
        private bool _profilesNeedReload;
        private readonly SessionCollection _sessionCollection;
        private SessionCollectionLogic _sessionCollectionLogic;

        public SetupLogic SetupLogic { get; }
        public SessionCollectionLogic SessionCollectionLogic
        {
            private get => _sessionCollectionLogic;
            // Each assignment subscribes to the given instance: its state requests are forwarded
            // through SendCurrentState, and a selected profile id is stored in
            // _settingsManager.Profile.
            set
            {
                _sessionCollectionLogic = value;
                _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;

                _sessionCollectionLogic.OnProfileSelected += profileId =>
                {
                    _settingsManager.Profile = profileId;
                };
            }
        }

        /// <summary>
        /// Null when no session is in use; the properties below depend on this and substitute
        /// defaults.
        /// </summary>
        private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;
        public IEnumerable<App.Connection.LiveApps.Empower.Outgoing.Contracts.ProfileMetaDataContract> ProfileContracts => _sessionCollection.PrioritizedProfileContracts;

        public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;

        private readonly AppShortcutStore _defaultShortcutStore = new AppShortcutStore();
        /// <summary>
        /// Falls back to a store owned by this provider when there is no session or action center,
        /// so callers never get null.
        /// </summary>
        public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

        private readonly ControllerDefinedClientSettings _clientSettingsDefault = new ControllerDefinedClientSettings();
        /// <summary>
        /// Falls back to default client settings when no session exists.
        /// </summary>
        public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;

        public string HelpUrl => CurrentSessionLogic?.HelpUrl;

        private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new SessionDetailsHandler();
        /// <summary>
        /// Falls back to a handler owned by this provider when no session exists.
        /// </summary>
        public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;

        /// <summary>
        /// Reports Idle when there is no session, and ReloadWebProfiles relies on this to reload
        /// immediately.
        /// </summary>
        public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;

        public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;

        public string CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;


        //Feature: Introduction
        public IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            // Reads and writes straight through to the settings manager; nothing is cached here.
            get => _settingsManager.ProfilesControlledByAdminCollectives;
            set => _settingsManager.ProfilesControlledByAdminCollectives = value;
        }
        //End Feature: Introduction

        public event SuspendOrResumeDelegate OnSuspendOrResume;
        public event CleanUpStateDelegate OnCleanUpState;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event SendStoredSettingsDelegate OnSendStoredSettings;

        public event ShutdownDelegate OnShutdown;

        public event ReadyDelegate OnReady;

        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event SamlLinkDelegate OnSendSamlLink;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event AutoLoginCancelledDelegate OnAutoLoginCancelled;

        public event LogoutDelegate OnLogout;
        public event System.Action OnWebStatusUpdated;

        /// <summary>
        /// Wires setup updates to SendCurrentState, log saving to HandleSaveLogs, secure-storage
        /// reloads to ReloadWebProfiles and session changes to HandleSessionChanging.
        /// </summary>
        public StatusProvider(SetupLogic setupLogic, LogPackageHandler logPackageHandler, ISettingsManager settingsManager, ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider, AppSettings appSettings, SessionCollection sessionCollection)
        {
            SetupLogic = setupLogic;
            SetupLogic.OnSetupUpdated += SendCurrentState;
            _logPackageHandler = logPackageHandler;
            _logPackageHandler.OnSaveLogs += HandleSaveLogs;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _secureStorage.OnReload += ReloadWebProfiles;
            _systemInformationProvider = systemInformationProvider;
            AppSettings = appSettings;
            _sessionCollection = sessionCollection;
            _sessionCollection.OnSessionChanging += HandleSessionChanging;
        }

        public List<IAction> GetPendingConsumerActions()
        {
            // Returns a new empty list when there is no action center, so callers can enumerate
            // without a null check.
            return ActionCenter == null ? new List<IAction>() : ActionCenter.GetPendingConsumerActions();
        }

        public IUserAction GetUserActionFromId(string id)
        {
            // Null when there is no action center.
            return ActionCenter?.GetUserActionFromId(id);
        }

        /// <summary>
        /// Detaches the handlers from whatever session CurrentSessionLogic reports at call time,
        /// then attaches them to sessionLogic. Detaching first stops the old session's events from
        /// reaching this provider's subscribers and avoids a second subscription.
        /// </summary>
        private void HandleSessionChanging(ISessionLogic sessionLogic)
        {
            if (ActionCenter != null)
            {
                ActionCenter.OnPendingConsumerActionsUpdated -= NotifyOnPendingConsumerActionsUpdated;
                ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
                ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
                ActionCenter.OnSendCurrentState -= SendCurrentState;
            }
            if (SessionDetailsHandler != null) {
                SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
            }
            // A null session leaves every handler detached, and OnWebStatusUpdated is not raised
            // in that case.
            if (sessionLogic == null)
            {
                Log.Info("No session currently in use");
                return;
            }
            
            sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
            // Raised right away so listeners read the web status of the newly attached session.
            OnWebStatusUpdated?.Invoke();
        
            Log.Debug("Session has been updated");
            sessionLogic.ActionCenter.OnPendingConsumerActionsUpdated += NotifyOnPendingConsumerActionsUpdated;
            sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
        }

        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        public void Logout(bool clearCredentials)
        {
            Log.Debug("Logging out");
            // Uses the field directly, so SessionCollectionLogic must have been assigned first.
            _sessionCollectionLogic.Logout(clearCredentials);
            
            // A web-profile reload deferred by ReloadWebProfiles runs here, once, after the
            // logout; the flag is cleared before the reload starts.
            if (_profilesNeedReload)
            {
                _profilesNeedReload = false;
                SetupLogic.ReloadProfilesForWebAsync();
            }
        }
        
        public void Suspend()
        {
            Log.Debug("Suspending");
            SessionCollectionLogic.Suspend();
            // Raises OnSuspendOrResume and then sends the current state.
            NotifyOnSuspendOrResume();
        }

        public void Resume()
        {
            Log.Debug("Resuming");
            SessionCollectionLogic.Resume();
            NotifyOnSuspendOrResume();
        }

        public void Shutdown()
        {
            Log.Debug("Shutting down");
            OnShutdown?.Invoke();
        }
        
        public void SwitchProfile(string id)
        {
            Log.Debug("Switch profile " + id);
            // The id is passed unchecked to SetupLogic, and its result is not awaited here.
            SetupLogic.SetProfileAsync(id);
        }

        public void AbortProfileSelection() => _sessionCollectionLogic.AbortProfileSelection();

        public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

        /// <summary>
        /// Reloads at once while idle. Otherwise it only marks the reload as pending, and it runs
        /// at the next Logout.
        /// </summary>
        public void ReloadWebProfiles()
        {
            Log.Info("Signal received for reloading web profiles.");
            if (ConnectionStatus == ConnectionStatus.Idle)
            {
                SetupLogic.ReloadProfilesForWebAsync();
                return;
            }
            _profilesNeedReload = true;
        }
        
        public void ClearProfiles()
        {
            // Starts a removal for each profile in the session collection without awaiting any of
            // them.
            foreach (var profile in _sessionCollection.Profiles)
            {
                SetupLogic.RemoveProfileAsync(profile);
            }
        }

        public void WipeData()
        {
            Log.Debug("Wiping data");
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        public void Ready(ReadyParams readyParams)
        {
            // The parameters are serialized to JSON only when debug logging is on, because the
            // text is built just for this message.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"NotifyOnReady with '{Serializer.ToJson(readyParams)}'");
            }
            Log.Trace("Received ready");
            // A non-empty blob restores secure storage first. AutoSaml and NoIntroMessage are then
            // copied from the settings manager into AppSettings, and with NoIntroMessage set the
            // portal banner counts as already shown.
            if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob)) {
                Log.Info("Received storage blob from the UI.");
                _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);

                AppSettings.AutoSaml = _settingsManager.AutoSaml;
                AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;

                if (AppSettings.NoIntroMessage)
                {
                    SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
                }
            }

            // After any restore, listeners get OnReady and a state update; only then is the
            // auto-login flag set from readyParams.AutoLogin.
            OnReady?.Invoke();
            SendCurrentState();
            _sessionCollectionLogic.ShouldAutoLogin = readyParams.AutoLogin;
        }

        public void SetAutoStart(bool autoStart)
        {
            // Each Set method changes AppSettings first and then persists it through
            // UpdateSettings, which also sends the state.
            AppSettings.AutoStart = autoStart;
            UpdateSettings(AppSettings);
        }

        public void SetAutoSaml(bool autoSaml)
        {
            AppSettings.AutoSaml = autoSaml;
            UpdateSettings(AppSettings);
        }

        public void SetKeepCredentials(bool value)
        {
            AppSettings.KeepCredentials = value;
            UpdateSettings(AppSettings);
        }

        public void SetPinCaching(bool pinCaching)
        {
            AppSettings.PinCaching = pinCaching;
            UpdateSettings(AppSettings);
        }
        
        //Feature: Introduction
        public void SetLocale(string locale)
        {
            Log.Info($"Setting locale to {locale}.");
            // Only changes the UI language helper; the locale is not stored in AppSettings.
            I18NHelper.SetLanguageFromLocale(locale);
        }

        public void SetNoIntroMessage(bool noIntroMessage)
        {
            AppSettings.NoIntroMessage = noIntroMessage;
            UpdateSettings(AppSettings);
        }
        //End Feature: Introduction

        public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
        {
            Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
            _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
            // The host is kept in AppSettings.BrowserHost rather than being given to the system
            // information provider.
            AppSettings.BrowserHost = host;
        }

        /// <summary>
        /// Delegates to the log package handler, which calls back into HandleSaveLogs while saving.
        /// </summary>
        public string SaveLogs() => _logPackageHandler.SaveLogs();

        public void PortalIntroductionShown()
        {
            SessionCollectionLogic.PortalBannerShown();
        }

        public void SendStoredSettings(string secureStorageBlob)
        {
            // Only raises OnSendStoredSettings with the blob; nothing is stored here.
            OnSendStoredSettings?.Invoke(secureStorageBlob);
        }

        /// <summary>
        /// Copies five AppSettings flags into the settings manager and then sends the state. When
        /// the settings manager reports IsService, it returns at once, so neither the copy nor the
        /// state update happens, although the caller has already changed AppSettings.
        /// </summary>
        private void UpdateSettings(AppSettings settings)
        {
            Log.Trace("[NotifyOnSettingsUpdated]");

            if (_settingsManager.IsService) {
                return;
            }

            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
            _settingsManager.KeepCredentials = settings.KeepCredentials;
            _settingsManager.PinCaching = settings.PinCaching;
            _settingsManager.NoIntroMessage = settings.NoIntroMessage;
            // Turning PIN caching off also removes the cached certificate PIN, but only when the
            // selected profile uses a CertificateProvider.
            if (!settings.PinCaching) {
                (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
            }

            SendCurrentState();
        }

        private void NotifyOnSuspendOrResume() {
            Log.Trace("[NotifyOnSuspendOrResume]");
            OnSuspendOrResume?.Invoke();
            SendCurrentState();
        }

        public void NotifyOnProfileConfigurationsUpdated(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
        {
            Log.Trace("[NotifyOnProfileConfigurationReceived]");

            // Null settings or a null collective identifier end the call without any state update.
            if (profileSettings == null)
            {
                Log.Debug("Empty profile configuration received. Disregarding.");
                return;
            }

            if (configuringCollectiveIdentifier == null)
            {
                Log.Warn("Not possible to configure profiles without collective identifier.");
                return;
            }

            // When SetupLogic reports changes, a user action is offered whose callback applies the
            // configurations from disk; otherwise any such pending action is removed. In both
            // cases the state is sent afterwards.
            var hasChanges = SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly);

            if (hasChanges)
            {
                SessionCollectionLogic.AddProfileConfigurationUserAction(() => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
            }
            else
            {
                SessionCollectionLogic.RemoveProfileConfigurationUserAction();
            }

            SendCurrentState();
        }

        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
            // Raises the event first and then sends the state, in the same order as
            // NotifyOnSuspendOrResume.
            OnPendingConsumerActionsUpdated?.Invoke();
            SendCurrentState();
        }


        private void NotifyOnSendSamlLink(string url, System.Guid? instance)
        {
            Log.Trace("[NotifyOnSendSamlLink]");

            // Without an instance id, only the first subscriber is invoked, through DynamicInvoke
            // with a null instance; with an id, every subscriber receives the link. For example,
            // with two subscribers and a null instance, only the earlier one gets the link.
            if (instance == null) {
                OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, null);
            }
            else OnSendSamlLink?.Invoke(url, instance);
        }

        private void NotifyOnWebStatusUpdated()
        {
            OnWebStatusUpdated?.Invoke();
        }

        private void NotifyOnSendWeblink(string url)
        {
            Log.Trace("[NotifyOnSendWeblink]");
            OnSendWeblink?.Invoke(url);
        }

        private AppShortcutStore HandleSaveLogs(string systemTempDir)
        {
            // Lets the current session, if any, log its extra information using the temp
            // directory. The returned store is the provider's own one when no session exists.
            CurrentSessionLogic?.LogExtraInfo(systemTempDir);
            return AppShortcutStore;
        }
    }
}
