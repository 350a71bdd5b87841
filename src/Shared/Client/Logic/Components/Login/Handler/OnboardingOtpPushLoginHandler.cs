/*
 * Runs an on-boarding OTP login that is confirmed by push instead of a typed code. Building the
 * default action data starts a background task that calls the login API with the fixed code
 * "push". When that task ends without being canceled, it marks itself as having a result and asks
 * for processing. HandleInput then starts a new attempt, keeps waiting, or waits on the finished
 * task and maps its outcome to logging in, an error on the prompt, or a return to login. Cancel
 * and clean-up mark the running task as canceled.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnboardingOtpPushLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        /// <summary>
        /// Current push attempt. It is null before the first start and again after its outcome is
        /// handled or it is canceled.
        /// </summary>
        private PushOtpTask _pushTask;

        public OnboardingOtpPushLoginHandler(IActionCenter actionCenter, AppSettings appSettings, ControllerLoginApi controllerLoginApi, LoginData loginData)
                                                : base(actionCenter, appSettings, controllerLoginApi, loginData)
        {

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
            if (_pushTask is not null)
            {
                // The background call is not stopped here. The flag reaches the login call through
                // its cancel delegate and keeps the task from flagging a result.
                _pushTask.Canceled = true;
            }
            _pushTask = null;
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            Log.Info("Cancelling on-boarding with Push.");

            // Login API state is cleaned before leaving, as GoBackToLogin also does.
            LoginApi.CleanUp();

            if (_pushTask is not null)
            {
                _pushTask.Canceled = true;
                _pushTask = null;

                action.WaitingPush = false;
                RequestNewInput(action);
            }
            Finish(LoginState.Login);
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            // The RADIUS placeholder is removed rather than filled, and a missing message uses the
            // push default.
            action.Message = LoginData.OnBoardingOtpMessage?.Replace(RadiusChallenge.RadiusMessagePlaceholder, string.Empty) ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
            action.Push = true;
            action.WaitingPush = true;
            // The push attempt starts as soon as the prompt data is built, before any input
            // arrives.
            StartOtpTask();
        }

        private void StartOtpTask()
        {
            var otpTask = new PushOtpTask();

            // The closure reads the local task object's Canceled flag, so a cancel set later is
            // seen by the running call.
            otpTask.Task = Task.Run(() =>
                {
                    try
                    {
                        LoginApi.LoginWithOnBoardingOtp(LoginData, "push", () => otpTask.Canceled);
                    }
                    finally
                    {
                        // A canceled attempt sets no result and requests no processing.
                        if (!otpTask.Canceled)
                        {
                            otpTask.HasResult = true;
                            RequireProcessing();
                        }
                    }
                });

            // Assigned after Task.Run starts. The closure uses its own local object, not this
            // field, so an old attempt never touches a newer one.
            _pushTask = otpTask;
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            // No attempt is running, for example after a previous outcome was handled, so a new
            // one starts and the prompt keeps waiting.
            if (_pushTask is null)
            {
                StartOtpTask();
                action.WaitingPush = true;
                RequestNewInput(action);

            }
            else if (_pushTask is not null && !_pushTask.HasResult)
            {
                RequestNewInput(action);
            }
            else
            {
                action.WaitingPush = false;

                try
                {
                    // The task has already ended, so Wait returns at once or rethrows the task's
                    // exception wrapped in an AggregateException.
                    _pushTask.Task.Wait();
                    try
                    {
                        Finish(LoginState.LoggingIn);
                    }
                    catch(ErrorMessageException damEx)
                    {
                        GoBackToLogin(damEx.ErrorMessage);
                    }
                }
                catch (System.AggregateException ex)
                {
                    // Each inner exception is mapped in turn, and any type left unmatched makes
                    // Handle throw a new AggregateException that holds those exceptions.
                    ex.Handle(ex =>
                    {
                        if (ex is ErrorMessageException damEx)
                        {
                            // Recoverable error: the prompt stays open, and because the field is
                            // cleared below, the next input starts a new push attempt.
                            action.ErrorMessage = damEx.ErrorMessage;
                            action.ExtraErrorMessage = damEx.ExtraErrorMessage;
                            RequestNewInput(action);
                            return true;
                        }

                        if (ex is HttpPreconditionFailedException)
                        {
                            GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
                            return true;
                        }

                        if (ex is OnBoardingLoginException)
                        {
                            GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingLoginFailed));
                            return true;
                        }

                        if (ex is NoEntitlementException)
                        {
                            GoBackToLogin(new ErrorMessage(DisplayMessages.NoEntitlementToken));
                            return true;
                        }

                        return false;
                    });
                }

                // Cleared after every handled outcome so that a new input starts a fresh push. It
                // is not reached when Handle rethrows.
                _pushTask = null;
            }
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            // Login API state is cleaned before every return to the login screen.
            LoginApi.CleanUp();
            Finish(new LoginHandlerResult(LoginState.Login, error));
        }
    }
}
