/*
 * Push-notification seed. InitializeAction copies the timeout and send-password flag onto the
 * action and marks it as push and processing. It then starts the handler's OTP task and requests
 * input so the waiting action is shown. Onboarding actions get no defaults.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class PushOtp : OtpSeedWithTimeout
    {
        public bool SendPassword { get; }

        public PushOtp(bool sendPassword, int timeout)
        {
            SendPassword = sendPassword;
            Timeout = timeout;
        }

        public override void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.Timeout = Timeout;
            action.SendPassword = SendPassword;
            action.IsPush = true;
            action.Processing = true;
            handler.StartOtpTask(action);
            handler.RequestNewInput(action);
        }

        public override void DefaultActionData(OnBoardingOtpAction action)
        {
        }
    }
}
