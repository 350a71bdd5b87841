/*
 * Exposes the client's commands to a UI or web front end through StreamJsonRpc, one public method
 * per remote call. Most methods log the call, run one or both connection guards, copy their
 * arguments into a contract object, wrap it in a matching contract-logic object and return
 * whatever EmpowerIncomingContractLogic.ContractResponse produces as the RPC reply. A few methods
 * skip contracts and call the status provider or the incoming logic directly. The guards read the
 * two connection flags set once in the constructor and throw LocalRpcException before any contract
 * is built, so a rejected call has no effect beyond its log line.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    /// <summary>
    /// One instance serves one connection: the main-connection flag, the web flag and the live-app
    /// instance id are fixed at construction and decide, for the instance's whole life, which
    /// guarded methods may run.
    /// </summary>
    public class EmpowerRpcService
    {
        /// <summary>
        /// Called directly by ready, saveLogs, portalBannerShown, setNoIntroMessage and
        /// reloadWebProfiles, which do not go through the contract-logic path.
        /// </summary>
        private readonly StatusProvider _statusProvider;
        /// <summary>
        /// Receives every contract-logic object plus the Logout, Suspend and Resume calls; the
        /// value ContractResponse returns is passed back unchanged as the RPC result.
        /// </summary>
        private readonly EmpowerIncomingContractLogic _incomingContractLogic;
        /// <summary>
        /// Read only by OnlyAllowMainConnection, and only when _isWeb is false.
        /// </summary>
        private readonly bool _isMainConnection;
        /// <summary>
        /// Read by both guards: when true, NotAllowedOnWeb always throws and
        /// OnlyAllowMainConnection always passes.
        /// </summary>
        private readonly bool _isWeb;
        /// <summary>
        /// Copied into the LoginSamlContract built by loginSaml and switchUserExternal; no other
        /// method uses it.
        /// </summary>
        private readonly Guid _liveAppInstance;

        /// <summary>
        /// Stores the arguments without checking them; a null status provider or contract logic
        /// only fails later, when a method first uses it.
        /// </summary>
        public EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isMainConnection, bool isWeb, Guid liveAppInstance)
        {
            _statusProvider = statusProvider;
            _incomingContractLogic = incomingContractLogic;
            _isMainConnection = isMainConnection;
            _isWeb = isWeb;
            _liveAppInstance = liveAppInstance;
        }

        /// <summary>
        /// Runs no guard, so any connection may call it, and it returns nothing, so the caller gets
        /// no contract result.
        /// </summary>
        public void ready(bool autoLogin = true, string storedSettingsBlob = null)
        {
            _statusProvider.Ready(new ReadyParams{AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob});
            // Branches on the client type from app settings, not on the _isWeb flag passed to this
            // instance.
            if (_statusProvider.AppSettings.ClientType == DeviceClaims.ClientType.Web)
            {
                // For web client types, also clears any login error after Ready has run; the
                // ContractResponse result is discarded.
                _incomingContractLogic.ContractResponse<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
            }
        }

        public object setProfile(string profile)
        {
            Log.Debug($"setProfile to '{profile}'");
            // Runs before the contract is created, so a rejected call leaves the profile
            // unchanged.
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse<SetProfileContract>(new SetProfileContractLogic(new SetProfileContract {Profile = profile}));
        }

        public object removeProfile(string profile)
        {
            Log.Debug($"removeProfile '{profile}'");
            // With both guards, only a main connection that is not web passes: web throws in
            // NotAllowedOnWeb, and a non-main desktop connection throws here first.
            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse<SetProfileContract>(new RemoveProfileContractLogic(new SetProfileContract {Profile = profile}));
        }

        public object setAutoStart(bool autoStart)
        {
            Log.Debug($"SetAutoStart to '{autoStart}'");
            // Same main-and-not-web rule as removeProfile; the guard order only decides which of
            // the two error messages a rejected caller sees.
            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse<SetAutoStartContract>(new SetAutoStartContractLogic(new SetAutoStartContract{AutoStart = autoStart}));
        }

        public object setAutoSaml(bool autoSaml)
        {
            Log.Debug($"SetAutoSaml to '{autoSaml}'");
            OnlyAllowMainConnection();
            // Checks only the main-connection guard, so unlike setAutoStart and setPinCaching this
            // setting can also be changed from web.
            return _incomingContractLogic.ContractResponse<SetAutoSamlContract>(new SetAutoSamlContractLogic(new SetAutoSamlContract {AutoSaml = autoSaml}));
        }

        public object setKeepCredentials(bool enabled)
        {
            Log.Debug($"SetKeepCredentials to '{enabled}'");
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse<SetKeepCredentialsContract>(new SetKeepCredentialsContractLogic(new SetKeepCredentialsContract {KeepCredentials = enabled}));
        }

        public object setPinCaching(bool pinCaching)
        {
            Log.Debug($"SetPinCaching to '{pinCaching}'");
            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse<SetPinCachingContract>(new SetPinCachingContractLogic(new SetPinCachingContract{PinCaching = pinCaching}));
        }

        public object verifyUserApproval(string a = null)
        {
            Log.Debug($"VerifyUserApproval");
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse<VerifyUserApprovalContract>(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract()));
        }

        /// <summary>
        /// Uses the same SetMimeUrlContractLogic as setMimeUrl but leaves AutoLogin unset on the
        /// contract.
        /// </summary>
        public object setProvidedUrl(string url)
        {
            Log.Debug($"SetProvidedUrl with '{url}'");
            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse<UrlContract>(new SetMimeUrlContractLogic(new UrlContract {Url = url}));
        }

        /// <summary>
        /// Shares UrlContract with the two URL setters but runs ValidateUrlContractLogic instead of
        /// SetMimeUrlContractLogic.
        /// </summary>
        public object validateUrl(string url)
        {
            Log.Debug($"ValidateUrl with '{url}'");
            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse<UrlContract>(new ValidateUrlContractLogic(new UrlContract {Url = url}));
        }

        /// <summary>
        /// The only URL method that passes an AutoLogin value through to the contract logic.
        /// </summary>
        public object setMimeUrl(string url, bool autoLogin)
        {
            Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse<UrlContract>(new SetMimeUrlContractLogic(new UrlContract {Url = url, AutoLogin = autoLogin}));
        }

        /// <summary>
        /// Has no guard, so any connection, web or not and main or not, may change the locale.
        /// </summary>
        public object setLocale(string locale)
        {
            Log.Debug($"setLocale to '{locale}'");
            return _incomingContractLogic.ContractResponse<SetLocaleContract>(new SetLocaleContractLogic(new SetLocaleContract {Locale = locale}));
        }

        public object loginCredentials(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
        {
            // Logs only the username; the password goes into the contract and is not written to
            // the log.
            Log.Debug($"LoginCredentials with username '{username}'");
            OnlyAllowMainConnection();
            // Both optional flags default to false, so a caller that sends only username and
            // password gets a plain login without remember-me or stored credentials.
            return _incomingContractLogic.ContractResponse<LoginCredentialsContract>(new LoginCredentialsContractLogic(new LoginCredentialsContract {
                Username = username, Password = password, RememberMe = rememberMe, UseStoredCredentials = useStoredCredentials
            }));
        }

        public object loginSaml(string a = null)
        {
            Log.Debug($"LoginSaml");
            OnlyAllowMainConnection();
            // Tags the SAML contract with this connection's live-app instance id, so the contract
            // logic can tell which live app started the login.
            return _incomingContractLogic.ContractResponse<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract {LiveAppInstance = _liveAppInstance }));
        }

        public object switchUserExternal(string a = null)
        {
            Log.Debug($"SwitchUserExternal");
            OnlyAllowMainConnection();
            // Reuses LoginSamlContractLogic; setting SwitchUser to true is the only difference
            // from loginSaml.
            return _incomingContractLogic.ContractResponse<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract { SwitchUser = true, LiveAppInstance = _liveAppInstance }));
        }

        public object loginCertificate(string thumbprint)
        {
            Log.Debug($"LoginCertificate");
            OnlyAllowMainConnection();
            // Sends only the thumbprint; the PIN, cancel and refresh variants below each build a
            // LoginCertificateContract with a different field set.
            return _incomingContractLogic.ContractResponse<LoginCertificateContract>(new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint }));
        }

        public object loginCertificatePin(string pin)
        {
            Log.Debug($"LoginCertificatePin");
            OnlyAllowMainConnection();
            // loginCertificatePin and loginCertificatePinCancel both run
            // LoginCertificatePinContractLogic, one setting Pin and the other setting CancelPin.
            return _incomingContractLogic.ContractResponse<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract {Pin = pin}));
        }

        public object loginCertificatePinCancel(string a = null)
        {
            Log.Debug($"LoginCertificatePinCancel");
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract {CancelPin = true}));
        }

        public object loginCertificateRefresh(string a = null)
        {
            Log.Debug($"loginCertificateRefresh");
            OnlyAllowMainConnection();
            // Uses LoginCertificateRefreshLogic with Refresh set, rather than the PIN logic.
            return _incomingContractLogic.ContractResponse<LoginCertificateContract>(new LoginCertificateRefreshLogic(new LoginCertificateContract {Refresh = true}));
        }

        public object loginMfaCode(string pin)
        {
            Log.Debug($"LoginMfaCode");
            OnlyAllowMainConnection();
            // The MFA code and FIDO2 PIN both travel in LoginMfaCodeContract.Pin but go to
            // different contract-logic classes.
            return _incomingContractLogic.ContractResponse<LoginMfaCodeContract>(new LoginMfaCodeContractLogic(new LoginMfaCodeContract {Pin = pin}));
        }

        public object loginMfaFido2(string a = null)
        {
            Log.Debug($"LoginMfaFido2");
            OnlyAllowMainConnection();
            // FIDO2 and push logins carry no data, so they send an EmptyContract and the logic
            // class alone decides what happens.
            return _incomingContractLogic.ContractResponse<EmptyContract>(new LoginMfaFido2ContractLogic(new EmptyContract()));
        }

        public object loginMfaFido2Pin(string pin)
        {
            Log.Debug($"LoginMFaFido2Pin");
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse<LoginMfaCodeContract>(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract {Pin = pin}));
        }

        public object loginMfaPush(string a = null)
        {
            Log.Debug($"LoginMfaPush");
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse<EmptyContract>(new LoginMfaPushContractLogic(new EmptyContract()));
        }

        public object removeLoginError(string a = null)
        {
            Log.Debug($"removeLoginError");
            OnlyAllowMainConnection();
            // Same contract logic that ready runs for web client types, but here the
            // main-connection guard applies.
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
        }

        public object abortProfileSelection(string a = null)
        {
            Log.Debug($"AbortProfileSelection");
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse<EmptyContract>(new AbortProfileSelectionContractLogic(new EmptyContract()));
        }

        public object cancelAutoLogin(string a = null)
        {
            Log.Debug($"CancelAutoLogin");
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse<EmptyContract>(new CancelAutoLoginContractLogic(new EmptyContract()));
        }

        public object cancelLogin(string a = null)
        {
            Log.Debug($"CancelLogin");
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse<EmptyContract>(new CancelLoginContractLogic(new EmptyContract()));
        }

        public void logout(string a = null)
        {
            Log.Debug($"Logout");
            OnlyAllowMainConnection();
            // Calls Logout with its default arguments; quit uses the same method with shutdown set
            // to true.
            _incomingContractLogic.Logout();
        }

        public void suspend(string a = null)
        {
            Log.Debug("Suspend");
            // Only the web guard runs, so any non-web connection, main or not, may suspend or
            // resume.
            NotAllowedOnWeb();
            _incomingContractLogic.Suspend();
        }

        public void resume(string a = null)
        {
            Log.Debug("Resume");
            NotAllowedOnWeb();
            _incomingContractLogic.Resume();
        }

        public void quit(string a = null)
        {
            Log.Info("Quit request received from UI.");
            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            // Requires a main, non-web connection, then logs out with shutdown requested instead
            // of a plain logout.
            _incomingContractLogic.Logout(shutdown: true);
        }

        /// <summary>
        /// The respond* handlers below answer prompts identified by id and, except
        /// respondClientUpdate and respondProfileConfigurationUpdate, run no guard, so any
        /// connection may answer.
        /// </summary>
        public object respondMotd(string id)
        {
            Log.Debug($"respondMotd with id: {id}");
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondMotdContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondUnsupportedShortcut(string id)
        {
            Log.Debug($"respondUnsupportedShortcut with id: {id}");
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract {Id = id}));
        }

        public object activateUserAction(string id)
        {
            Log.Debug($"activateUserAction with id: {id}");
            return _incomingContractLogic.ContractResponse<UserActionContract>(new ActivateActionContractLogic(new UserActionContract { Id = id }));
        }

        public object deactivateUserAction(string id)
        {
            Log.Debug($"deactivateUserAction with id: {id}");
            return _incomingContractLogic.ContractResponse<UserActionContract>(new DeactivateActionContractLogic(new UserActionContract { Id = id }));
        }

        public object respondMessage(string id)
        {
            Log.Debug($"RespondMessage with id: {id}");
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondMessageContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondReason(string id, string reason)
        {
            Log.Debug($"RespondReason with id:{id} and reason: {reason}");
            // Passes both the id and the free-text reason to the contract logic; the reason is
            // written to the debug log.
            return _incomingContractLogic.ContractResponse<RespondReasonContract>(new RespondReasonContractLogic(new RespondReasonContract {Id = id, Reason = reason}));
        }

        public object respondRenewCredentials(string id, string password)
        {
            Log.Debug($"RespondRenewCredentials with id: {id}");
            // The password is placed in the contract but only the id is logged.
            return _incomingContractLogic.ContractResponse<RespondCredentialsContract>(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract {Id = id, Password = password}));
        }

        public object respondRenewCertificate(string id)
        {
            Log.Debug($"RespondRenewCertificate with id: {id}");
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondRenewCertificateContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondRenewCertificatePin(string id, string pin)
        {
            Log.Debug($"RespondRenewCertificatePin with id: {id}");
            return _incomingContractLogic.ContractResponse<RespondCertificatePinContract>(new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract {Id = id, Pin = pin}));
        }

        public object respondRenewExternal(string id)
        {
            Log.Debug($"RespondRenewExternal with id: {id}");
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondRenewExternalContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondMfaCode(string id, string pin)
        {
            Log.Debug($"RespondMfaCode with id: {id}");
            return _incomingContractLogic.ContractResponse<RespondMfaContract>(new RespondMfaContractLogic(new RespondMfaContract {Id = id, Pin = pin}));
        }

        public object respondMfaFido2(string id)
        {
            Log.Debug($"RespondMfaFido2 with id: {id}");
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondMfaFido2ContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondMfaFido2Pin(string id, string pin)
        {
            Log.Debug($"RespondMfaFido2Pin with id: {id}");
            return _incomingContractLogic.ContractResponse<RespondMfaContract>(new RespondMfaFido2PinContractLogic(new RespondMfaContract {Id = id, Pin = pin}));
        }

        public object respondMfaPush(string id)
        {
            Log.Debug($"RespondMfaPush with id: {id}");
            // The push response is built as a UserActionContract rather than
            // RespondGenericContract like the FIDO2 response.
            return _incomingContractLogic.ContractResponse<UserActionContract>(new RespondMfaPushContractLogic(new UserActionContract {Id = id}));
        }

        public object respondEnterPassword(string id, string password)
        {
            Log.Debug($"respondEnterPassword with id: {id}");
            return _incomingContractLogic.ContractResponse<RespondCredentialsContract>(new RespondEnterPasswordContractLogic(new RespondCredentialsContract {Id = id, Password = password}));
        }

        /// <summary>
        /// The one-argument overload runs the certificate logic without a PIN; the two-argument
        /// overload below runs the certificate-PIN logic with RespondCertificatePinContract.
        /// </summary>
        public object respondEnterPasswordCertificate(string id)
        {
            Log.Debug($"respondEnterPasswordCertificate with id: {id}");
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondEnterPasswordCertificate(string id, string pin)
        {
            Log.Debug($"respondEnterPasswordCertificate with id: {id}");
            return _incomingContractLogic.ContractResponse<RespondCertificatePinContract>(new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract {Id = id, Pin = pin}));
        }

        public object respondEnterPasswordExternal(string id)
        {
            Log.Debug($"respondEnterPasswordExternal with id:{id}");
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondClientUpdate(string id)
        {
            Log.Debug($"respondClientUpdate with id: {id}");
            // Client update responses need the main-connection guard, unlike the other respond*
            // handlers.
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondClientUpdateContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondProfileConfigurationUpdate(string id)
        {
            Log.Debug($"respondProfileConfigurationUpdate");
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract {Id = id}));
        }

        public object triggerUserActionBack(string id)
        {
            Log.Debug($"respondUserActionBack");
            OnlyAllowMainConnection();
            // Builds RespondUserActionBackLogic under the main-connection guard; the log text says
            // respondUserActionBack although the method is triggerUserActionBack.
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondUserActionBackLogic(new RespondGenericContract {Id = id}));
        }

        public object appTriggered(string id)
        {
            Log.Debug($"appTriggered with id: {id}");
            return _incomingContractLogic.ContractResponse<AppTriggeredContract>(new AppTriggeredContractLogic(new AppTriggeredContract {Id = id}));
        }

        /// <summary>
        /// The id is optional here, so a cancel sent with no argument reaches the contract logic
        /// with a null Id.
        /// </summary>
        public object appCancelled(string id = null)
        {
            Log.Debug($"respondAppCancelled with id: {id}");
            return _incomingContractLogic.ContractResponse<AppCancelledContract>(new AppCancelledContractLogic(new AppCancelledContract {Id = id}));
        }

        public string saveLogs(string a = null)
        {
            Log.Debug($"saveLogs");
            // Returns the status provider's string as is, with no contract wrapping, so the RPC
            // result is a plain string.
            var logFile = _statusProvider.SaveLogs();
            return logFile;
        }

        public object getEntitlements(string a = null)
        {
            Log.Debug("getEntitlements");
            // Runs no guard and sends an EmptyContract, so the entitlement result depends only on
            // GetEntitlementsContractLogic.
            return _incomingContractLogic.ContractResponse<EmptyContract>(new GetEntitlementsContractLogic(new EmptyContract()));
        }

        public object systemInformation(string locale, string os, string deviceId, BrowserInformation browser, string host)
        {
            Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
            // Browser and host are passed on but left out of the log line; any argument may be
            // null if the caller omits it.
            return _incomingContractLogic.ContractResponse<SetSystemInformationContract>(new SetSystemInformationContractLogic(new SetSystemInformationContract{Locale = locale, Os = os, DeviceId = deviceId, Browser = browser, Host = host}));
        }

        public void portalBannerShown()
        {
            Log.Debug("Portal introduction banner has been shown");
            // Runs no guard and returns nothing, so a caller receives no confirmation beyond the
            // call completing.
            _statusProvider.PortalIntroductionShown();
        }

        public void setNoIntroMessage()
        {
            Log.Debug("setNoIntroMessage received");
            // Always passes true; this RPC has no way to turn the flag back off.
            _statusProvider.SetNoIntroMessage(true);
        }

        public void reloadWebProfiles()
        {
            // No guard applies, so any connection can trigger a reload of the web profiles.
            Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
            _statusProvider.ReloadWebProfiles();
        }

        /// <summary>
        /// Throws for every web connection and returns for all others; callers that also need the
        /// main-connection check call OnlyAllowMainConnection as well.
        /// </summary>
        private void NotAllowedOnWeb()
        {
            if (!_isWeb)
                return;
            
            Log.Warn($"Web Client attempted an API that is not allowed.");
            // StreamJsonRpc turns LocalRpcException into a JSON-RPC error response carrying this
            // ErrorCode, so the caller receives -10 and the message instead of a result.
            throw new LocalRpcException("Not allowed") { ErrorCode = -10 };
        }
        
        /// <summary>
        /// Rejects only non-main desktop connections: main=false, web=true passes; main=true,
        /// web=false passes; main=false, web=false throws.
        /// </summary>
        private void OnlyAllowMainConnection()
        {
            if (!_isMainConnection && !_isWeb)
            {
                Log.Warn("API requires main connection");
                // Uses the same -10 code as NotAllowedOnWeb, so the two rejections can be told
                // apart only by their message text.
                throw new LocalRpcException("API can only be called from main connection") { ErrorCode = -10 };
            }
        }
    }
}
