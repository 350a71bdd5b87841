/*
 * Keeps the device in step with a controller by running a periodic cycle and tracking which token
 * or certificate step is due next. Process gates each cycle on a retry timer, hands the work to
 * InternalProcess and turns network, HTTP, parsing and CA-certificate failures into log entries or
 * certificate-provider state changes. The private _tokenUpdateStatus field carries the state
 * between cycles. The Should* predicates combine that state with controller initialization, token
 * validity and certificate presence to decide which step may run. The MFA and claims-token
 * callbacks passed to the user-action logic move the state forward when the user or server
 * responds.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using System;
using System.IO;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Handles the periodic communication with the controller to 
    /// ensure the device is up to date.
    /// </summary>
    public partial class ControllerLogic
    {
        private readonly Controller.Types.ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        /// <summary>
        /// Not readonly because InitializeProviderHandler creates it on first use.
        /// </summary>
        private ProviderHandler _providerHandler;
        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly RetryTimer _controllerRetryTimer;
        private readonly RetryTimer _updateDeviceClaimsRetryTimer;
        private readonly ControllerApi _controllerApi;
        private readonly ISiteStatusProvider _siteStatusProvider;

        private readonly bool _isService;

        public event LogoutDelegate OnLogout;

        /// <summary>
        /// Starts at NoUpdate, so none of the status-driven predicates fire until something changes
        /// it.
        /// </summary>
        private TokenUpdateStatus _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
        /// <summary>
        /// True at start and again after every new claims token, so the next CA certificate gets
        /// checked once a claims token exists.
        /// </summary>
        private bool _checkNextCaCertificate = true;

        public ControllerLogic(bool isService,
                               Controller.Types.ControllerUrl controllerUrl,
                               IdentityProvider identityProvider,
                               ControllerApi controllerApi,
                               UserActionLifeCycleLogic userActionLifeCycleLogic,
                               ITokenProvider tokenProvider,
                               ICertificateProvider certificateProvider,
                               ISiteStatusProvider siteStatusProvider,
                               int updateDeviceClaimsFrequencySeconds)
        {
            _isService = isService;
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _siteStatusProvider = siteStatusProvider;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            // Both token validities are marked Valid at construction, so
            // ShouldUpdateEntitlementToken and the expiry checks do not block the first cycles.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
            // The controller timer uses timeout 1 and threshold 60, and both timers start with the
            // Inactive behavior.
            _controllerRetryTimer = new RetryTimerIncreasing(timeout: 1, threshold: 60,
                RetryTimer.Behavior.Inactive);
            _updateDeviceClaimsRetryTimer = new RetryTimer(timeout: updateDeviceClaimsFrequencySeconds,
                RetryTimer.Behavior.Inactive);
            _certificateProvider = certificateProvider;
        }

        public void Dispose()
        {
            // Releases whatever ControllerApi holds.
            _controllerApi.CleanUp();
        }

        public void ResetRetryTimer()
        {
            Log.Info("Network should be back up. Let's reset the controller retry timer.");
            // Meant for callers that detect restored connectivity, so the next Process call is not
            // held back by earlier failures.
            _controllerRetryTimer.Reset();
        }

        public void Process(Time currentTime)
        {
            // Nothing runs until the controller retry timer reports a timeout for the given time.
            if (!_controllerRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // To avoid waiting for timeout in case of delayed response from controller. 
                _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                // If an exception leaves InternalProcess, the Reset below is skipped, so the timer
                // stays restarted and postpones the next attempt. Only a completed cycle resets
                // it.
                InternalProcess(currentTime);
                _controllerRetryTimer.Reset();
            }
            catch (CertificateInvalidException e) when (e.CA)
            {
                // Alternates between the two CA choices. A first CA failure sets NextCaCert; if
                // the next CA also fails, it goes back to NoUpdate and the old CA is used again.
                // Certificate errors without the CA flag are not handled by this clause.
                if ( _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert )
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {e.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                }
                else
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {e.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                }
            }
            catch (HttpNotAcceptableException e)
            {
                // This is the only caught failure that leaves Process, wrapped as an API-version
                // incompatibility for the caller. It is listed before the HttpException clause, so
                // it is matched first whenever both would apply.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (HttpInternalServerError e)
            {
                // Listed before the general HttpException clause, so it is matched first whenever
                // both would apply.
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
            }
        }

        private void InitializeProviderHandler()
        {
            if (_providerHandler == null)
            {
                // Created once and reused afterwards. The false argument is passed unchanged to
                // CreateProviderHandler.
                _providerHandler = _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, false);
            }
        }

        private void UpdateOrRenewClaimsToken()
        {
            // Providers that need a UI action go through token renewal. All others get a direct
            // claims-token update.
            _tokenUpdateStatus = _identityProvider.RequireUiAction
                ? TokenUpdateStatus.StartTokenRenewal
                : TokenUpdateStatus.UpdateClaimsToken;
        }

        private void HandleLoginMfa(OnBoardingRestErrorContract onBoardingRestErrorContract)
        {
            Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
            _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;

            // Reports a null renewal result before queuing the MFA request.
            _userActionLifeCycleLogic.TokenRenewalResult(null);
            // The success callback moves to UpdateEntitlement, and the expiry callback falls back
            // to UpdateClaimsToken. The third callback raises OnLogout with false and an
            // internal-error message.
            _userActionLifeCycleLogic.Consume(new RenewalMfaConsumable(onBoardingRestErrorContract.OtpMessage,
                HandleNewClaimsToken,
                HandleAuthenticationForMfaExpired,
                () =>
                {
                    OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InternalError));
                }));
        }

        private void HandleAuthenticationForMfaExpired()
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }

        private void HandleNewClaimsToken(PostAuthenticationResponse authResponse)
        {
            // Without a warning, pending password-expiration requests are dropped. With one, its
            // message and expiry are queued for the user.
            if (authResponse.PasswordWarning == null)
            {
                _userActionLifeCycleLogic.RemoveRequests(typeof(PasswordExpirationAction));
            }
            else
            {
                _userActionLifeCycleLogic.Consume(new PasswordWarningConsumable(authResponse.PasswordWarning.Message,
                    authResponse.PasswordWarning.Expires));
            }

            // A fresh claims token makes the entitlement update the next due step.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
        }

        private bool ShouldInitialize()
        {
            // Initialization needs all three: an uninitialized API, a controller URL and a CA
            // certificate. Without a CA certificate the API stays uninitialized, and every other
            // predicate that requires IsInitialized stays false.
            return !_controllerApi.IsInitialized
                && _controllerUrl != null
                && _certificateProvider.CaCertificate != null;
        }

        private bool ShouldRefreshClaimsToken()
        {
            // A null identity provider blocks refresh whatever the status is.
            if (!_controllerApi.IsInitialized
                || _identityProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken()
        {
            if (!_controllerApi.IsInitialized
                || _identityProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            // The entitlement update waits for a valid claims token even when the status asks for
            // it.
            if (!_controllerApi.IsInitialized
                || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool TokenRenewalOngoingOrWaitingForMfa()
        {
            // These two states mean the user or the server is still expected to answer.
            return _tokenUpdateStatus == TokenUpdateStatus.TokenRenewalOngoing
                || _tokenUpdateStatus == TokenUpdateStatus.WaitingForMfa;
        }

        private bool ShouldUpdateVpnCertificate()
        {
            // Runs when the VPN certificate is missing or a VPN update is forced, and a claims
            // token exists that is not expired and not being renewed. For example, a VPN
            // certificate that is present with a NoUpdate flag never qualifies.
            return _controllerApi.IsInitialized
                && (_certificateProvider.VpnCertificate == null
                || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert)
                && _tokenProvider.ClaimsToken != null
                && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired
                && !TokenRenewalOngoingOrWaitingForMfa();
        }

        private bool ShouldCheckNextCaCertificate()
        {
            if (!_controllerApi.IsInitialized
                || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _checkNextCaCertificate;
        }
        
        private bool ShouldUpdateDeviceClaims(Time time)
        {
            // Through short-circuiting, the timer is checked only when the site is not suspended
            // and the claims token is not expired.
            return !_siteStatusProvider.Suspended
                   && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired
                   && _updateDeviceClaimsRetryTimer.HasTimedOut(time);
        }

        public void ResetDeviceClaimUpdateTimer() => _updateDeviceClaimsRetryTimer.Reset();

        private void SetTokenUpdateStatusToUpdateClaims() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;

        /// <summary>
        /// Visible transitions: NoUpdate at start, UpdateClaimsToken or StartTokenRenewal from
        /// UpdateOrRenewClaimsToken, WaitingForMfa on an MFA demand, and UpdateEntitlement after a
        /// new claims token.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,
            RefreshClaimsToken,
            WaitingForMfa,
        }
    }
}
