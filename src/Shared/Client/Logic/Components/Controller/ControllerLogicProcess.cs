/*
 * Runs one pass of the controller state machine per InternalProcess call. It initializes the API
 * when needed, then moves the shared _tokenUpdateStatus through claims-token and entitlement
 * steps. After that it handles the VPN certificate, the next CA certificate, scheduled
 * device-claim updates and pending log uploads. Steps run in a fixed order, so a status set early
 * in a pass can be acted on later in the same pass; for example, RefreshClaimsToken sets
 * UpdateEntitlement. Exceptions other than the HTTP cases caught below propagate out of
 * InternalProcess.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        private void InternalProcess(Time currentTime)
        {
            if (ShouldInitialize())
            {
                _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
            }

            // Validity is checked only while no update is in progress, so an ongoing refresh or
            // renewal is not restarted.
            if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                CheckTokenValidity();
            }

            if (ShouldRefreshClaimsToken())
            {
                RefreshClaimsToken();
            }

            if (ShouldUpdateClaimsToken())
            {
                UpdateClaimsToken();
            }

            // The status moves to TokenRenewalOngoing before consuming, so the next pass does not
            // queue a second renewal; the consumable receives SetTokenUpdateStatusToUpdateClaims
            // as its callback.
            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
            {
                Log.Info($"Claims token of '{_controllerUrl}' needs the user to sign in again.");
                _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
                _userActionLifeCycleLogic.Consume(new TokenRenewalConsumable(SetTokenUpdateStatusToUpdateClaims));
            }

            if (ShouldUpdateEntitlementToken())
            {
                _controllerApi.UpdateEntitlementTokens();
                // Reset to NoUpdate so the next pass checks validity again.
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            }

            if (ShouldUpdateVpnCertificate())
            {
                _controllerApi.UpdateVpnCertificate();
            }

            if (ShouldCheckNextCaCertificate())
            {
                _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
                // Cleared after one retrieval, so each request for the next CA runs once.
                _checkNextCaCertificate = false;
            }

            if (ShouldUpdateDeviceClaims(currentTime))
            {
                // The timer restarts before the update starts, so the next attempt waits a full
                // interval even if starting throws.
                _updateDeviceClaimsRetryTimer.RestartTimer(currentTime);
                _controllerApi.StartScheduledDeviceClaimUpdate();
            }

            // Deconstructs the pending request into id, hostname and path, ignoring the first
            // element. The field is cleared before uploading, so a failing upload is not repeated
            // on every pass.
            if (_tokenProvider.SendLogs is var (_, id, hostname, logsPath))
            {
                _tokenProvider.SendLogs = null;
                _controllerApi.UploadLogs(id, hostname, logsPath);
            }
        }

        private void CheckTokenValidity()
        {
            // The claims token comes first: NeedsRefresh or Expiring schedules a refresh, and
            // Expired goes straight to update or renewal. Entitlement tokens are checked only when
            // the claims token needs neither.
            switch (_tokenProvider.ClaimsTokenValidity)
            {
                case TokenValidity.NeedsRefresh:
                case TokenValidity.Expiring:
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                    return;
                case TokenValidity.Expired:
                    UpdateOrRenewClaimsToken();
                    return;
            }

            if (_tokenProvider.EntitlementTokensValidity is TokenValidity.Expiring or TokenValidity.Expired)
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }
        }

        private void RefreshClaimsToken()
        {
            try
            {
                _tokenProvider.ClaimsToken = _controllerApi.RefreshClaimsToken();
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
                // On success the entitlement update follows in a later step of this pass or in the
                // next pass.
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }
            catch (HttpUnauthorizedException)
            {
                Log.Info($"Claims token could not be refreshed at '{_controllerUrl}'. Signing in again.");
                // A refused refresh falls back to the same path as an expired token.
                UpdateOrRenewClaimsToken();
            }
        }

        private void UpdateClaimsToken()
        {
            InitializeProviderHandler();
            try
            {
                HandleNewClaimsToken(_controllerApi.UpdateClaimsToken(_identityProvider));
                // Reports success to the user-action logic as a null error.
                _userActionLifeCycleLogic.TokenRenewalResult(null);
            }
            catch (HttpPreconditionFailedException e)
            {
                // A 412 body is read as an on-boarding error; only an OTP requirement is handled
                // here, and anything else is rethrown unchanged.
                var onBoardingError = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
                if (!onBoardingError.OtpRequired)
                {
                    throw;
                }

                HandleLoginMfa(onBoardingError);
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn($"Authentication at '{_controllerUrl}' was refused while updating the claims token.");
                // Marks the claims token expired. Only a plain update escalates to
                // StartTokenRenewal, so the next pass asks the user to sign in; during an ongoing
                // renewal the status is kept and just the failure is reported.
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                if (_tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                }
                _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(DisplayMessages.LoginFailed));
            }
        }
    }
}
