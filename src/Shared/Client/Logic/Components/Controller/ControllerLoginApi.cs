/*
 * Connects the client to a controller and signs a user in, turning each failure into an
 * ErrorMessageException or IOErrorMessageException that carries a display message.
 * InitializeController must run first. It stores the controller URL, fetches the CA certificate
 * and checks it against the current or next fingerprint from the deeplink, then looks up the
 * identity provider. Login then runs three steps in order: claims token, entitlement tokens, VPN
 * certificate. If on-boarding needs an OTP, the caller finishes with LoginWithOnBoardingOtp.
 * _controllerUrl and _identityProvider are shared by every step, are checked by IsOperationValid
 * and are cleared by CleanUp.
 */
using System;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using JetBrains.Annotations;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    [UsedImplicitly]
    public class ControllerLoginApi : IControllerLoginApi
    {
        private ControllerApi _controllerApi;
        private ICertificateProvider _certificateProvider;
        private ISecureStorage _secureStorage;
        private ITokenProvider _tokenProvider;
        /// <summary>
        /// Only passed through to RetrieveCaCertificate when a new controller is set.
        /// </summary>
        private bool _requireCaCertificateInSystemStorage;

        /// <summary>
        /// Set at the start of SetNewController, before any network call, so it stays set even when
        /// initialization later throws; null again after CleanUp.
        /// </summary>
        private ControllerUrl _controllerUrl;
        /// <summary>
        /// Assigned only after a successful provider lookup in InitializeController, then replaced
        /// by the provider in the LoginData on each Login.
        /// </summary>
        private IdentityProvider _identityProvider;

        public ControllerLoginApi(ControllerApi controllerApi, ICertificateProvider certificateProvider,
            ISecureStorage secureStorage, ITokenProvider tokenProvider, bool requireCaCertificateInSystemStorage)
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
        }

        /// <summary>
        /// Drops the claims token and authorization data from the token provider and the
        /// certificate provider's login tokens; every failure path of Login and CleanUp goes
        /// through here so a half-finished login leaves no tokens behind.
        /// </summary>
        private void CleanLoginTokens()
        {
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// Throws InvalidOperationException when the URL is missing, and with checkAll also when
        /// the identity provider is missing; because of the else-if, a missing URL logs only the
        /// URL error even if the provider is also missing.
        /// </summary>
        private void IsOperationValid(bool checkAll = false)
        {
            var requiredParamsMissing = false;
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");
                requiredParamsMissing = true;
            }
            else if (checkAll && _identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");
                requiredParamsMissing = true;
            }
            if (requiredParamsMissing)
            {
                throw new InvalidOperationException();
            }
        }

        public bool IsControllerInitialized()
        {
            // True only when all three parts are ready: URL, identity provider and an initialized
            // controller API.
            return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
        }

        /**
         * Initializes the controller API with URL obtained from the deeplink.
         * @controllerUrl  URL of the controller.
         * @caFingerprint CA certificate fingerprint obtained from the deeplink.
         *                The certificate fetched from the controller is expected to have this SHA-256 fingerprint.
         *                Fingerprint values are expected in hex strings with no white spaces.
         * @identityProviderName     Name of the identity provider to look up on the controller.
         * @nextCaFingerprint       Next Root CA certificate fingerprint obtained from the deeplink.
         */
        public void InitializeController(ControllerUrl controllerUrl, string? caFingerprint, string? identityProviderName,
            string? nextCaFingerprint, out IdentityProvider identityProvider, out string? newCertificate,
            out string? newCertificateFingerprint)
        {
            // Cleared up front so the out value is null whenever no new certificate was fetched.
            newCertificateFingerprint = null;
            SetNewController(controllerUrl, out newCertificate);
            // The deeplink fingerprint is compared only when SetNewController returned a new
            // certificate; with a null or empty one the already stored CA is used and no
            // comparison happens.
            if (!string.IsNullOrEmpty(newCertificate))
            {
                //Check fingerprint
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
                var controllerCaFingerprint = newCertificate!.GetSha256ThumbprintLower();
                // Accepts a match with either the current or the next fingerprint; the one that
                // matched comes back for the caller to keep.
                if (!CheckFingerprints(controllerCaFingerprint, caFingerprint!, nextCaFingerprint, out newCertificateFingerprint))
                {
                    // CheckFingerprints hands back the next fingerprint even on a mismatch, so it
                    // is cleared here before throwing.
                    newCertificateFingerprint = null;
                    Log.Warn("CA fingerprint does not match the one from the URL. " +
                             $"URL: {caFingerprint}, Controller: {controllerCaFingerprint}\n" +
                             "Full Certificate: " + newCertificate);
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
                else
                {
                    Log.Info("CA fingerprint verified.");
                }
            }

            // Throws ErrorMessageException when the provider is unknown, in which case
            // _identityProvider below is left unchanged while _controllerUrl already points at the
            // new controller.
            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info(
                $"Identity Provider {identityProviderName} found.");

            _identityProvider = identityProvider;
        }

        public void ResetConnection()
        {
            _controllerApi.ResetConnection();
        }

        /// <summary>
        /// Case-insensitive match, first against the current fingerprint and then against the next
        /// one. Example: controller "AB12…" against URL "ab12…" matches and returns the URL value;
        /// otherwise a non-empty next fingerprint equal to the controller's gives true, and an
        /// empty next fingerprint gives false.
        /// </summary>
        private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint, string? nextCaFingerprint, out string? matchingFingerprint)
        {
            if(caFingerprintOnController.Equals(caFingerprint,StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFingerprint = caFingerprint;
                return true;
            } else {
                matchingFingerprint = nextCaFingerprint;
                return !string.IsNullOrEmpty(nextCaFingerprint) && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
            }

        }

        private void SetNewController(ControllerUrl controllerUrl, out string? newCertificate)
        {
            _controllerUrl = controllerUrl;

            Log.Debug($"HostInfo '{controllerUrl}'");

            try
            {
                // May return null, in which case the certificate provider's existing CaCertificate
                // is used to initialize the API.
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi, _secureStorage,_requireCaCertificateInSystemStorage);
                try
                {
                    _controllerApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException certException)
                {
                    newCertificate = null;
                    // We shouldn't continue with invalid certificate.
                    if (!certException.CA || !_controllerApi.MigrateNextCaCertificate())
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException e)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException ce)
            {
                Log.Error(
                    $"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. " +
                    $"Details: {ce.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException h)
            {
                // Status below 500 (for example 404) means the host answered but rejected the
                // call, shown as NotAController; 500 and above maps to InternalError.
                if (h.StatusCode < (int)HttpStatusCode.InternalServerError)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {h.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                else
                {
                    Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                              $" Reason: (HTTP {h.StatusCode}) {h.Message}");
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
            catch (System.IO.IOException e)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
                throw new IOErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Looks up the provider by name and wraps the result as a default provider; a null lookup
        /// result means InvalidIdentityProvider, and HTTP errors are split at status 500 just as in
        /// SetNewController.
        /// </summary>
        private IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            try
            {
                var providerNameObject = _controllerApi.FetchIdentityProviderByName(identityProviderName);
                if (providerNameObject == null)
                {
                    Log.Info($"Identity Provider {identityProviderName} could not be found.");
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                }

                return IdentityProvider.CreateDefaultProviderFromContract(providerNameObject);
            }
            catch (HttpException e)
            {
                if (e.StatusCode < (int)HttpStatusCode.InternalServerError)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /**
         * Login towards the controller.
         **/
        public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            // Only the URL is required here; the identity provider comes from loginData on the
            // next line.
            IsOperationValid();
            // Identity provider can be changed if device need to get on-boarded.
            _identityProvider = loginData.IdentityProvider;
            Log.Info($"Logging in using '{_identityProvider.Name}'.");

            try
            {
                // Order matters: entitlement tokens are requested after the claims token exists,
                // and the VPN certificate last. RetrieveEntitlementToken's full check passes
                // because _identityProvider was just set.
                LoginController(loginData, displayMessages);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ErrorMessageException)
            {
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (OnBoardingOtpException)
            {
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException certException)
            {
                Log.Error(
                    $"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {certException.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(certException.Message);
            }
        }

        /// <summary>
        /// Second half of an on-boarding login: needs both URL and identity provider from the
        /// earlier Login, checks the OTP against the seed kept in loginData, then repeats the
        /// entitlement and VPN steps. Unlike Login, its handlers do not call CleanLoginTokens.
        /// </summary>
        public void LoginWithOnBoardingOtp(LoginData loginData, string otp, Func<bool> isCanceled)
        {
            IsOperationValid(true);
            try
            {
                var postAuthenticationResponse =
                    _controllerApi.ValidateOnBoardingOtp(_identityProvider, loginData.OnBoardingOtpSeed, otp,
                        isCanceled);
                // A null response gives a null warning, which adds nothing.
                AddPasswordWarningUserActionIfNeeded(loginData, postAuthenticationResponse?.PasswordWarning);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // A SAML provider gets the raw NoEntitlementException; every other provider gets
                // the display message.
                if (loginData.IdentityProvider is SamlProvider)
                {
                    throw;
                }
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException certException)
            {
                Log.Error(
                    $"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {certException.Message}");
                throw new ErrorMessageException(certException.Message);
            }
        }

        public ProviderNameObject? GetProviderDetails(string providerName)
        {
            Log.Info($"Fetching provider details for '{providerName}'.");
            // No state check and no exception mapping; errors from the API reach the caller as
            // thrown.
            return _controllerApi.FetchIdentityProviderByName(providerName);
        }

        /// <summary>
        /// Gets the claims token for the provider in loginData and maps each failure type to a
        /// display message or a more specific exception. An invalid CA certificate triggers a
        /// switch to the next CA and a recursive retry, which repeats only while that switch keeps
        /// succeeding.
        /// </summary>
        private void LoginController(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);
            // Clean Controller tokens because it's more likely to be invalid before login.
            _certificateProvider.CleanLoginTokens();
            try
            {
                var accessDetails = _controllerApi.UpdateClaimsToken(loginData.IdentityProvider);
                AddPasswordWarningUserActionIfNeeded(loginData, accessDetails.PasswordWarning);
            }
            catch (CertificateInvalidException certException)
            {
                if (!certException.CA
                    || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw;
                }
                // If the connection is successful using next certificate, we use it for the rest of the current
                // session but don't update yet.
                LoginController(loginData, authenticationDisplayMessage);
            }
            catch (HttpSeeOtherException)
            {
                throw;
            }
            catch (HttpNotAcceptableException e)
            {
                // HTTP 406 is treated as an API version mismatch, which Login maps to
                // ApiIncompatibleError.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (System.IO.IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                // On 401 the provider's token is discarded so the next attempt does not reuse it,
                // and the provider-specific failure text is shown.
                _identityProvider.DiscardToken(true);
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException e)
            {
                // A 412 carries an on-boarding error body; if it asks for an OTP, the message and
                // username are handed to the caller through OnBoardingOtpException, otherwise
                // on-boarding fails with a generic message.
                var onBoardingError = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body, null)!;
                if (onBoardingError.OtpRequired)
                {
                    throw new OnBoardingOtpException
                    {
                        OtpMessage = onBoardingError.OtpMessage,
                        Username = onBoardingError.Username,
                    };
                }
                Log.Warn("On-boarding failed on the controller " +
                         $"'{_controllerUrl}'. {onBoardingError.Message}");
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (CryptographicException e)
            {
                throw new ErrorMessageException(e.Message);
            }
            catch (ArgumentException e)
            {
                // The argument error text is appended in parentheses to the contact-administrator
                // message.
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract? passwordWarning)
        {
            // A consumable is added only when the controller sent a warning.
            if (passwordWarning != null)
            {
                loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
            }
        }

        /**
         * Retrieve tokens for login. After this, we want to start authorization process for every controller REST API calls.
         */
        private void RetrieveEntitlementToken(LoginData loginData)
        {
            // Requires both URL and identity provider. An empty token list raises
            // NoEntitlementException, which is not among the catches here and so reaches the
            // caller unchanged.
            IsOperationValid(true);
            try
            {
                Log.Info("Getting entitlement tokens for the first time.");
                var authorizationData = _controllerApi.UpdateEntitlementTokens();
                if (authorizationData.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                } else {
                    Log.Info("No entitlement token could be retrieved during login.");
                    throw new NoEntitlementException();
                }
                UpdateLoginData(loginData, authorizationData);
            }
            catch (System.IO.IOException e)
            {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                          $" Reason: {e.Message}");
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpLicenseException)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                throw new ErrorMessageException(DisplayMessages.LicenseError);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn("Claims token update failed: " + e.Message);
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Adds a full-screen message-of-the-day only when the text is non-empty, and always
        /// overwrites ForceKeepMeSignedIn, leaving it null when no client settings came back.
        /// </summary>
        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
        {
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(authorizationData.MessageOfTheDay));
            }
            loginData.ForceKeepMeSignedIn =  authorizationData.ClientSettings?.KeepMeSignedIn;
        }

        /// <summary>
        /// Requires URL and identity provider; a false result from the API fails the login with
        /// LoginFailed, and network or HTTP errors are logged and mapped.
        /// </summary>
        private void UpdateVpnToken()
        {
            IsOperationValid(true);
            try
            {
                Log.Info("Updating vpn certificate.");
                var isVpnCertificateUpdated = _controllerApi.UpdateVpnCertificate();
                if (isVpnCertificateUpdated)
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                } else {
                    Log.Info("Vpn certificate could not be retrieved during login.");
                    throw new ErrorMessageException(DisplayMessages.LoginFailed);
                }
            }
            catch (System.IO.IOException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                          $" Reason: {e.Message}");
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
        }

        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            // Uses the current identity provider without checking that one is set.
            return _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
        }

        /// <summary>
        /// After this, IsControllerInitialized is false and Login throws InvalidOperationException
        /// until InitializeController runs again.
        /// </summary>
        public void CleanUp()
        {
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            _controllerApi.CleanUp();
        }

        public void Dispose()
        {
            CleanUp();
        }
    }
}
