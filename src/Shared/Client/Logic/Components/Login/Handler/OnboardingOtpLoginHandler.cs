/*
 * Runs an on-boarding OTP login in which the user types the code. The prompt comes from the login
 * data, with its RADIUS placeholder filled from the seed, and the seed can add its own defaults to
 * the action. Each input sends the code to the login API once. Success finishes as logging in, and
 * each failure type either keeps the prompt open with an error or returns to the login screen.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnboardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        public OnboardingOtpLoginHandler(IActionCenter actionCenter, AppSettings appSettings, ControllerLoginApi controllerLoginApi, LoginData loginData)
                                            : base(actionCenter, appSettings, controllerLoginApi, loginData)
        {

        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return false;
        }

        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
            // Only the extra message is cleared here, and the main error message is left as it
            // was.
            action.ExtraErrorMessage = null;
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            Finish(LoginState.Login);
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            string message = DisplayMessages.DefaultOnBoardingOtpMessage;

            if (!string.IsNullOrEmpty(LoginData.OnBoardingOtpMessage))
            {
                // A null or empty custom message keeps the default text.
                message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(LoginData.OnBoardingOtpMessage, LoginData.OnBoardingOtpSeed);
            }

            action.Message = message;
            // With no seed, the action keeps only the message.
            LoginData.OnBoardingOtpSeed?.DefaultActionData(action);
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            // An empty string is sent when nothing was typed, so the API is never given a null
            // code.
            action.Otp ??= "";

            try
            {
                // The cancel delegate always returns false, because this single synchronous call
                // has nothing to cancel.
                LoginApi.LoginWithOnBoardingOtp(LoginData, action.Otp, () => false);
                try
                {
                    Finish(LoginState.LoggingIn);
                }
                catch (ErrorMessageException damEx)
                {
                    GoBackToLogin(damEx.ErrorMessage);
                }
            }
            catch (ErrorMessageException damEx)
            {
                // Recoverable error: both messages are shown and the prompt stays open for another
                // code.
                action.ErrorMessage = damEx.ErrorMessage;
                action.ExtraErrorMessage = damEx.ExtraErrorMessage;
                RequestNewInput(action);
            }
            catch (OnBoardingLoginException _)
            {
                GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingLoginFailed));
            }
            catch (HttpPreconditionFailedException _)
            {
                GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
            }
            catch (RadiusReinitializeException radiusEx)
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
                action.ExtraErrorMessage = new ErrorMessage(radiusEx.ExtraMessage);

                try
                {
                    // A fresh seed is requested after a RADIUS reinitialize. If that request
                    // fails, the old seed is kept and the prompt still reopens with the re-enter
                    // message.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                }
                catch (ErrorMessageException) { }

                RequestNewInput(action);
            }
            catch (NoEntitlementException)
            {
                GoBackToLogin(new ErrorMessage(DisplayMessages.NoEntitlementToken));
            }
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.Login, error));
        }
    }
}
