/*
 * Wraps a ControllerCoreApi with the client-side steps around each controller call: on-boarding
 * cookie lookup and storage, fallback to the next stored CA certificate, writing tokens into the
 * token provider, and turning transport and HTTP failures into user-facing errors. A login
 * (UpdateClaimsToken or ValidateOnBoardingOtp) ends in HandlePostAuthentication. That method
 * stores the authentication data, saves any new cookie and starts a device claims update. It also
 * caches the on-demand claims and script checksums that StartScheduledDeviceClaimUpdate reuses
 * later. UpdateEntitlementTokens then authorizes with the claims token and the device claims
 * token. Initialize must run first; ValidateOtp and ValidateEnterPassword refuse to proceed until
 * the core API is initialized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using SharedResources = Shared.Client.Resources;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// This instance is also the VPN and CA certificate fetcher: RetrieveVpnCertificate passes
    /// `this` to the certificate provider, which gives that provider access to SignVpnCertificate
    /// and the CA certificate methods below.
    /// </summary>
    public class ControllerApi : IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        private readonly ControllerCoreApi _coreApi;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;
        private readonly Setup.Setup _setup;

        /// <summary>
        /// Both lists are null until the first HandlePostAuthentication; they are then replaced on
        /// each successful authentication and reused by StartScheduledDeviceClaimUpdate.
        /// </summary>
        private List<OnDemandClaimContract> _onDemandClaims;
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        /// <summary>
        /// Raised only when authorization returns no entitlement tokens but does carry profile
        /// settings with ControlledByAdmin and Force both true.
        /// </summary>
        public event Action<ProfileSettingsContract> OnForceProfileSettings;

        public ControllerApi(ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider,
            ICertificateProvider certificateProvider, ITokenProvider tokenProvider, Setup.Setup setup,
            IDeviceClaimsHandler deviceClaimsHandler, OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
        {
            // The core API is created and owned here, so CleanUp, ResetConnection and the
            // initialize methods simply forward to it.
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _deviceClaimsHandler = deviceClaimsHandler;
            _secureStorage = secureStorage;
            _systemInformationProvider = systemInformationProvider;
            _setup = setup;
        }

        public bool IsInitialized => _coreApi.IsInitialized;

        /// <summary>
        /// Clears both the connection state and the device claims handler, so a later session
        /// starts without cached device claims.
        /// </summary>
        public void CleanUp()
        {
            _coreApi.CleanUp();
            _deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            _coreApi.ResetConnection();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            _coreApi.Initialize(controllerUrl, caCertificate);
        }

        /// <summary>
        /// Unlike Initialize, the CA certificate is not passed in; the one currently held by the
        /// certificate provider is used, which may be a migrated one.
        /// </summary>
        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return _coreApi.GetProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return _coreApi.GetProviderById(id);
        }

        /// <summary>
        /// The lists are cached before the update starts so a later scheduled update can run with
        /// the same claims and checksums.
        /// </summary>
        private void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;
            _deviceClaimsHandler.StartDeviceClaimsUpdate(onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        /// <summary>
        /// The download lambda reads _tokenProvider.ClaimsToken each time it is invoked, so
        /// scheduled downloads use whatever claims token is current then. If no authentication has
        /// run yet, both cached lists are still null.
        /// </summary>
        public void StartScheduledDeviceClaimUpdate()
        {
            Log.Debug("Starting a scheduled device claim update");
            _deviceClaimsHandler.StartDeviceClaimsUpdate(_onDemandClaims, _deviceScriptChecksums,
                scriptsToDownload => _coreApi.DownloadScripts(_tokenProvider.ClaimsToken, scriptsToDownload));
        }

        /// <summary>
        /// The on-boarding cookie key is derived from the CA certificate, the provider and the
        /// device info, and it may be null. With a null key no cookie is looked up, and
        /// HandlePostAuthentication later derives a key from the username instead.
        /// </summary>
        public PostAuthenticationResponse UpdateClaimsToken(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            string caCertificate = _certificateProvider.CaCertificate;
            string onBoardingKey =
                ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCertificate,
                    provider,
                    _systemInformationProvider.DeviceInfo);

            string onBoardingCookie = null;
            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);
                // An empty stored cookie is treated the same as a missing one, so the core API
                // receives null rather than an empty string.
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            AuthenticationData authenticationData =
                _coreApi.GetClaimsToken(provider,
                    _systemInformationProvider.DeviceInfo,
                    _tokenProvider.ClaimsToken,
                    onBoardingCookie);
            // The possibly null key is passed on; HandlePostAuthentication fills it in from the
            // returned username when needed.
            PostAuthenticationResponse response = HandlePostAuthentication(authenticationData, onBoardingKey);
            // The provider's token is discarded only after post-authentication handling succeeds;
            // if GetClaimsToken or HandlePostAuthentication throws, this line is not reached.
            provider.DiscardToken(false);

            return response;
        }

        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");
            AuthorizationData authorizationData = _coreApi.Authorize(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken);

            // A non-empty token list is the success case: the result is logged and published. An
            // empty list means authorization failed, and only a forced admin profile is acted on.
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");
                // A SortedSet removes duplicate policy names across sites and sorts them; e.g.
                // site A with {p2, p1} and site B with {p1, p3} log as "p1, p2, p3".
                var policies = new SortedSet<string>();
                foreach (var siteEntitlements in authorizationData.SiteEntitlements)
                {
                    Log.Info(siteEntitlements.ToEntitlementLogString());
                    // The null-forgiving operator assumes every site entry carries an Entitlements
                    // collection.
                    policies.UnionWith(siteEntitlements.Entitlements!.SelectMany(entitlement =>
                        entitlement.PolicyNames).ToHashSet());
                }

                Log.Info("Policies: " + string.Join(", ", policies));


                var ringfenceRules = authorizationData.RingfenceRules;
                if (ringfenceRules != null && ringfenceRules.Count > 0)
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }

                var proxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(proxyAutoConfigUrl))
                {
                    // When ProxyAutoConfigPersist is true the inserted word is empty, giving "It
                    // will  persist."; when false it reads "It will not persist."
                    var persist = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{proxyAutoConfigUrl}' is received." +
                             $" It will {persist} persist.");
                }

                var trustedNetworkDnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(trustedNetworkDnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{trustedNetworkDnsSuffix}' is received.");
                }

                if (authorizationData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                }

                if (authorizationData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                }

                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                }

                // Assigning holder must be the last update in order to notify holder on update event.
                _tokenProvider.AuthorizationData = authorizationData;
            }
            else
            {
                // A profile configuration would be sent by the controller to force the
                // client to log out.
                ProfileSettingsContract profileSettings = authorizationData.ProfileSettings;
                // The property pattern matches only a non-null settings object with both flags
                // true; any other failure just returns the data without raising the event.
                if (profileSettings is
                    {
                        ControlledByAdmin: true,
                        Force: true
                    })
                {
                    Log.Info("Received profile configuration with authorization failure, usually triggered by a Stop Policy: " +
                             authorizationData.ProfileSettings);
                    OnForceProfileSettings?.Invoke(authorizationData.ProfileSettings);
                }
            }

            // A claims token returned by authorization replaces the stored one in both branches,
            // after AuthorizationData has been assigned.
            if (authorizationData.ClaimsToken != null)
            {
                _tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            return authorizationData;
        }

        /// <summary>
        /// A missing claims token or empty distinguished name marks the claims token Expired and
        /// returns false without any request to the controller.
        /// </summary>
        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");

            string userDistinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (string.IsNullOrEmpty(userDistinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }
            
            if (!RetrieveVpnCertificate())
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        private bool RetrieveVpnCertificate()
        {
            // No null check here: the only caller, UpdateVpnCertificate, has already confirmed
            // that the claims token and its distinguished name are present.
            string userDistinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            // The storage name combines the controller URL and the user's distinguished name, so
            // each user on each controller gets a separate certificate entry.
            string certStorageName =
                ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, userDistinguishedName);

            return _certificateProvider.RetrieveVpnCertificate(this, _secureStorage, certStorageName);
        }

        private PostAuthenticationResponse HandlePostAuthentication(AuthenticationData authenticationData, string onBoardingKey)
        {
            // If no key could be derived from the identity provider, one is built from the
            // username the controller returned, so the cookie can still be stored.
            if (onBoardingKey == null)
            {
                string userName = authenticationData.ClaimsToken.Info.Username;
                onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate,
                    userName, _systemInformationProvider.DeviceInfo);
            }

            var response = new PostAuthenticationResponse();

            // A new cookie is stored only when the controller sent one and a key exists; otherwise
            // any previously stored cookie stays untouched.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                response.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                     $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");
            // AuthenticationData is published before the device claims update starts, so the token
            // provider already holds the new state when the handler runs.
            _tokenProvider.AuthenticationData = authenticationData;
            // This lambda captures the claims token from this authentication response, unlike the
            // scheduled update, which reads the provider's current token.
            RunDeviceClaimsUpdate(authenticationData.OnDemandClaims, authenticationData.DeviceScriptChecksums,
                scriptsToDownload =>
                    _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload));

            return response;
        }

        public ClaimsToken RefreshClaimsToken()
        {
            return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
        }


        /// <summary>
        /// Called after the controller's SSL certificate was rejected. The order matters:
        /// fingerprints and on-boarding key prefixes are computed while
        /// _certificateProvider.CaCertificate still holds the old certificate. The certificate is
        /// replaced only at the end; swapping it earlier would make old and new prefixes and
        /// fingerprints identical.
        /// </summary>
        public bool MigrateNextCaCertificate()
        {
            ControllerUrl controllerUrl = _coreApi.ControllerUrl;
            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. Trying " +
                     "the next CA certificate stored in the system.");
            var nextCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (string.IsNullOrEmpty(nextCertificate))
            {
                // With no fallback certificate, any pending forced update is cleared and the
                // caller keeps the original failure.
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // The core API is reinitialized with the new CA before storage is migrated, so later
            // requests use it even though migration is still running.
            _coreApi.Initialize(controllerUrl, nextCertificate);
            Log.Info("Next CA certificate is in use. Migrating storage.");

            MigrateProfilesCaFingerprints(nextCertificate);

            string keyPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            string newKeyPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCertificate);
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, keyPrefix, newKeyPrefix);

            _certificateProvider.CaCertificate = nextCertificate;
            // Requesting a VPN certificate update makes the client fetch a new VPN certificate
            // under the new CA.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        /// <summary>
        /// Failures are reported through the return value: a null seed, IO errors and HTTP errors
        /// all yield false with otpSeed null; any other exception propagates. A password is sent
        /// only when the identity provider is a CredentialProvider, otherwise null.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId,
            out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");

            otpSeed = null;
            try
            {
                otpSeed = _coreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId,
                    (identityProvider as CredentialProvider)?.Credentials.Password);
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error(
                    $"Request to controller during OTP initialization has been rejected." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return false;
        }


        /// <summary>
        /// On a rejected CA certificate this retries itself recursively once per successful
        /// migration; when migration returns false the original exception is rethrown.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException e)
            {
                if (e.CA && MigrateNextCaCertificate())
                {
                    return InitializeOnBoardingOtpSeed(provider);
                }

                throw;
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP seed initialization has failed. Reason: " +
                          e.Message);
                // IO failures surface their raw message to the user, whereas HTTP rejections are
                // replaced by the generic internal-error text.
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(SharedResources.DisplayMessages.InternalError);
            }
        }

        public PostAuthenticationResponse ValidateOnBoardingOtp(IdentityProvider identityProvider, IOtpSeed seed, string otp,
            Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");
            try
            {
                // For a push seed that asks for the password, the user's password is sent in place
                // of the OTP, but only with a CredentialProvider.
                if ((seed as PushOtp)?.SendPassword is true &&
                    identityProvider is CredentialProvider credentialProvider)
                {
                    otp = credentialProvider.Credentials.Password;
                }

                // The RADIUS challenge state, if any, is sent back with the OTP; a seed without a
                // timeout sends 0.
                string state = (seed as RadiusChallenge)?.State;
                AuthenticationData authenticationData;
                try
                {
                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider,
                        _tokenProvider.ClaimsToken,
                        _systemInformationProvider.DeviceInfo,
                        otp,
                        state,
                        (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                catch (CertificateInvalidException e)
                {
                    // Only one retry is made after a successful CA migration; a second certificate
                    // failure propagates from the retry call.
                    if (e.CA && MigrateNextCaCertificate())
                    {
                        authenticationData = _coreApi.OnBoardWithOtp(identityProvider,
                            _tokenProvider.ClaimsToken,
                            _systemInformationProvider.DeviceInfo,
                            otp,
                            state,
                            (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                    }
                    else
                    {
                        throw;
                    }
                }

                // The key is computed after any CA migration above, so it uses the new CA's
                // prefix.
                string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate,
                    identityProvider, _systemInformationProvider.DeviceInfo);

                // If the user canceled while the request was running, the on-boarding succeeded
                // anyway, so the cookie is kept for a later login. Everything else is dropped:
                // null is returned, and no token is published or discarded.
                if (isCanceled.Invoke())
                {
                    if (onBoardingKey != null)
                    {
                        Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the " +
                                 "authentication response but storing the on-boarding cookie.");
                        _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
                    }
                    return null;
                }

                Log.Info("Successfully on-boarded with OTP.");

                PostAuthenticationResponse response = HandlePostAuthentication(authenticationData, onBoardingKey);
                identityProvider.DiscardToken(false);

                return response;
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " +
                          e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e) when (e is not HttpPreconditionFailedException)
            {
                string message = null;
                // Only a 401 body is parsed as an authentication error. FailureType "Login" means
                // the first login step expired, so the provider token is dropped and the caller
                // must restart login with OnBoardingLoginException.
                if (e.StatusCode == 401)
                {
                    var result = Serializer.ToObject<AuthenticationErrorContract>(e.Body);
                    if (result.FailureType == "Login")
                    {
                        Log.Info("On-boarding OTP authentication has failed because the initial " +
                                 "authentication has expired.");
                        identityProvider.DiscardToken(false);
                        throw new OnBoardingLoginException();
                    }

                    message = result.Message;
                }

                string state = (seed as RadiusChallenge)?.State;
                // With a RADIUS challenge state and status 401 or 500, the caller must restart the
                // challenge; e.g. state present and 500 gives RadiusReinitializeException, while
                // no state and 401 falls through to the generic OTP error carrying the parsed
                // message.
                bool reinitialize = !string.IsNullOrEmpty(state) && e.StatusCode is 401 or 500;
                if (reinitialize)
                {
                    throw new RadiusReinitializeException(e, message);
                }

                Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." +
                         $" Reason: (HTTP {e.StatusCode}) {e.Message}");

                bool invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                // The message depends on the seed type (push, FIDO2 or other) and on whether the
                // status code counts as invalid input.
                var errorMessage = ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, invalidInput);
                throw new ErrorMessageException(errorMessage, message);
            }
            catch (ArgumentException e)
            {
                // An argument error is shown with its message appended in parentheses after the
                // contact-administrator text.
                throw new ErrorMessageException(SharedResources.DisplayMessages.PleaseContactYourAdministrator +
                                                " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(SharedResources.DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Unlike the on-boarding flow, this replaces the existing claims token with one that
        /// satisfies an OTP remedy; success is signalled by returning without an exception.
        /// </summary>
        public void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(SharedResources.DisplayMessages.ControllerConnectionError);
            }

            // When the password must be sent, a CredentialProvider supplies its password; any
            // other provider sends the literal "push" as the OTP.
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                ClaimsToken claimsToken = _coreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);
                // Cancellation is checked after the request, so a token obtained for a canceled
                // prompt is dropped and the method returns normally.
                if (isCanceled())
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} but the" +
                             " OTP was canceled by user, so discarding it.");
                    return;
                }

                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                }
                else
                {
                    throw new ErrorMessageException(SharedResources.DisplayMessages.InternalError);
                }
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP authentication has failed. Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                string message = null;
                if (e.StatusCode == 401)
                {
                    var result = Serializer.ToObject<RestErrorContract>(e.Body);
                    message = result.Message;
                }

                // Here only a null state counts as absent; with any state and status 401 or 500
                // the RADIUS challenge must be reinitialized.
                bool reinitialize = info.State != null && e.StatusCode is 401 or 500;
                if (reinitialize)
                {
                    throw new RadiusReinitializeException(e, message);
                }

                Log.Error(
                    $"Request to controller during OTP authentication has been rejected." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                bool invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                var errorMessage = ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, invalidInput);

                throw new ErrorMessageException(errorMessage, message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn("Claims token update failed: " + e.Message);
                throw new ErrorMessageException(SharedResources.DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Reports failure through the return value and errorMessage instead of throwing; only
        /// HTTP, IO and invalid-claims-token exceptions are converted, others propagate.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;
            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(SharedResources.DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                ClaimsToken claimsToken = _coreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);
                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with Password for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }
                else
                {
                    errorMessage = new ErrorMessage(SharedResources.DisplayMessages.InternalError);
                }
            }
            catch (HttpException e)
            {
                Log.Error(
                    $"Request to controller during Password authentication has been rejected. " +
                    $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                bool invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                string message = SharedResources.DisplayMessages.InternalError;
                // For invalid input, the message matches the credential that was sent, checked in
                // order: SAML token, then signed data, then password; e.g. info with both a SAML
                // token and signed data yields SamlFailed.
                if (invalidInput)
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        message = SharedResources.DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        message = SharedResources.DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        message = SharedResources.DisplayMessages.InvalidPassword;
                    }
                }

                errorMessage = new ErrorMessage(message);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during Password authentication has failed. Reason: " + e.Message);
                errorMessage = new ErrorMessage(e.Message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn("Claims token update failed: " + e.Message);
                errorMessage = new ErrorMessage(SharedResources.DisplayMessages.InvalidClaimsToken);
            }

            return false;
        }

        public void UploadLogs(string id, string hostname, string zipPath)
        {
            try
            {
                _coreApi.UploadLogs(_tokenProvider.ClaimsToken, zipPath, id, hostname);
            }
            finally
            {
                // The zip file is deleted whether or not the upload succeeds, so callers must not
                // reuse the path afterwards.
                File.Delete(zipPath);
            }
        }

        private void MigrateProfilesCaFingerprints(string nextCaCertificate)
        {
            // Fingerprints are lowercase SHA-256 thumbprints; if either certificate is null, the
            // stored profiles are left unchanged.
            string newCaFingerprint = nextCaCertificate?.GetSha256ThumbprintLower();
            string currentCaFingerprint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();

            if (newCaFingerprint == null || currentCaFingerprint == null)
            {
                return;
            }

            // This must run before _certificateProvider.CaCertificate is replaced, otherwise the
            // current fingerprint would already be the new one.
            _setup.MigrateProfilesCaFingerprints(currentCaFingerprint, newCaFingerprint);
        }

        public string SignVpnCertificate(string rsaPublicKey)
        {
            // The signing request is authorized with the claims token that is current at call
            // time.
            return _coreApi.SignVpnCertificate(_tokenProvider.ClaimsToken, rsaPublicKey);
        }

        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            return _coreApi.GetCaCertificate(controllerUrl);
        }

        public string GetNextCaCertificate()
        {
            // The request for the next CA certificate is authorized with the current claims token,
            // unlike GetCaCertificate, which needs only the controller URL.
            return _coreApi.GetNextCaCertificate(_tokenProvider.ClaimsToken);
        }
    }
}
