/*
 * Runs an on-boarding OTP login in which the code comes from a FIDO2 authenticator instead of
 * being typed. Input from the UI starts the FIDO2 operation, and the shared FIDO2 handler then
 * reports progress through state-change events. Those events set the PIN prompt and transient
 * errors on the action and, on success, send the FIDO2 result to the login API. Failures are only
 * stored as a pending error, and a later HandleInput acts on it by returning to the login screen,
 * or finishes as logging in. Auto-login is always off.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.App;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Client.Logic.Components.Controller.Exceptions;


namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnboardingOtpFido2LoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        /// <summary>
        /// Pending error that HandleInput reports on the way back to login. It is set by the event
        /// and login paths and cleared after each handled outcome.
        /// </summary>
        private ErrorMessage _backToLoginError = null;
        private readonly Fido2Handler _fido2Handler;
        /// <summary>
        /// True while LoginWithOtp runs, so that HandleInput waits instead of judging the FIDO2
        /// status in the middle of the login.
        /// </summary>
        private bool _loginOngoing = false;
        /// <summary>
        /// Action currently shown. It is kept because the state-change callback receives no
        /// arguments and still has to update it. It is cleared in CleanUp.
        /// </summary>
        private OnBoardingOtpAction _action;

        public OnboardingOtpFido2LoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi,
                                                Fido2Handler fido2Handler, LoginData loginData) : base(actionCenter, appSettings, controllerLoginApi, loginData)
        {
            _fido2Handler = fido2Handler;
            // The factory passes the same handler instance to each new FIDO2 login, so whatever an
            // earlier attempt left behind is cleared here.
            _fido2Handler.Reset();
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return false;
        }

        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
        }

        protected override void CleanUp(OnBoardingOtpAction action)
        {
            _fido2Handler.Cleanup();
            _action = null;
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            Log.Info("Cancelling on-boarding with FIDO2.");
            _fido2Handler.Cleanup();
            Finish(LoginState.Login);
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            // Falls back to the push default message when no on-boarding message is given. Unlike
            // the typed-code handler, the RADIUS placeholder is not processed here.
            action.Message = LoginData.OnBoardingOtpMessage ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
            action.FIDO2 = true;
        }

        private void StartOtpTask(OnBoardingOtpAction action)
        {
            // The cast yields null for any other seed type, and then nothing is started or
            // subscribed.
            var fido2Otp = LoginData.OnBoardingOtpSeed as FIDO2Otp;

            if (fido2Otp is not null)
            {
                _action = action;
                _fido2Handler.Initiate(fido2Otp);
                // Removing the handler before adding it leaves exactly one subscription across
                // retries, so each state change is handled once.
                _fido2Handler.OnStateChange -= HandleFido2StateChange;
                _fido2Handler.OnStateChange += HandleFido2StateChange;
            }
        }

        private void HandleFido2StateChange()
        {
            // Reset on every event so the PIN prompt shows only while the status is PinRequired.
            _action.FIDO2PinRequired = false;

            switch (_fido2Handler.Status)
            {
                case Fido2Status.PinRequired:
                    _action.FIDO2PinRequired = true;
                    _action.ErrorMessage = null;
                    break;

                case Fido2Status.Error:
                    _backToLoginError = new ErrorMessage(_fido2Handler.Error);
                    // The error is only stored here. HandleInput sends the user back to login with
                    // it once no login is ongoing.
                    RequireProcessing();
                    break;

                case Fido2Status.Success:
                    // Runs synchronously inside this callback, so the login call completes before
                    // RequestNewInput below.
                    LoginWithOtp();
                    break;

                case Fido2Status.WaitingForAuthenticator:
                    if (!string.IsNullOrEmpty(_fido2Handler.Error))
                    {
                        _action.ErrorMessage = new ErrorMessage(_fido2Handler.Error);
                    }
                    break;

                case Fido2Status.Inactive:
                    // Impossible to get this status
                    break;

                default: break;
            }

            // Every status, including error and success, refreshes the UI with the updated action.
            RequestNewInput(_action);
        }

        private void LoginWithOtp()
        {
            _loginOngoing = true;
            try
            {
                // With no result, nothing is sent. HandleInput then finds a Success status and no
                // pending error, so it finishes as logging in.
                if (_fido2Handler.Result is not null)
                {
                    // IsCanceled is passed as a delegate rather than a value, so it is read when
                    // the login API calls it.
                    LoginApi.LoginWithOnBoardingOtp(LoginData, _fido2Handler.Result, _fido2Handler.IsCanceled);
                }
            }
            catch (NoEntitlementException _)
            {
                _backToLoginError = new ErrorMessage(DisplayMessages.NoEntitlementToken);
            }
            catch (ErrorMessageException damEx)
            {
                _backToLoginError = new ErrorMessage(damEx.Message);
            }
            catch (OnBoardingLoginException _)
            {
                _backToLoginError = new ErrorMessage(DisplayMessages.OnBoardingLoginFailed);
            }
            finally
            {
                // Cleared before RequireProcessing so the following HandleInput no longer treats
                // the login as ongoing.
                _loginOngoing = false;
                RequireProcessing();
            }
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.Login, error));
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            // The PIN typed in the UI is handed over on every input, whatever the current status.
            _fido2Handler.Pin = action.Fido2Pin;

            if (_fido2Handler.Status == Fido2Status.Inactive || _fido2Handler.IsCanceled())
            {
                // If the FIDO2 hardware is not ready / plugged in, this lets the user try again
                RequestNewInput(action);
                // A new attempt restarts the FIDO2 operation and subscribes to its state changes
                // again.
                StartOtpTask(action);
                return;
            }
            else if (_fido2Handler.IsActive() || _loginOngoing)
            {
                // Not finished yet, wait for new input
                return;
            }
            else if (_backToLoginError is not null)
            {
                GoBackToLogin(_backToLoginError);
            }
            else if (_fido2Handler.Status != Fido2Status.Success)
            {
                // A non-success status without a stored error falls back to the handler's error
                // text, or to a generic internal-error message when that is null.
                GoBackToLogin(new ErrorMessage(_fido2Handler.Error ?? DisplayMessages.FIDO2InternalError));
            }
            else
            {
                try
                {
                    // If Finish throws an ErrorMessageException, it is turned into a return to
                    // login carrying that error.
                    Finish(LoginState.LoggingIn);
                }
                catch (ErrorMessageException damEx)
                {
                    GoBackToLogin(damEx.ErrorMessage);
                }
            }

            // Reached only after a finish or a return to login, because the waiting branches
            // return early. Resetting here clears the FIDO2 state, the pending error and the typed
            // PIN, so none of them carries into a later attempt.
            _fido2Handler.Reset();
            _backToLoginError = null;
            action.Fido2Pin = null;
        }
    }
}
