/*
 * Seed for a FIDO2 challenge. InitializeAction marks the OTP action as FIDO2 and processing,
 * starts the handler's FIDO2 task with this seed, and then requests input so the busy action is
 * shown. Onboarding actions get no defaults.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class FIDO2Otp : IOtpSeed
    {
        public string Challenge { get; }
        public bool IsRegistrationFlow { get; }

        public FIDO2Otp(string challenge, bool isRegistrationFlow)
        {
            Challenge = challenge;
            IsRegistrationFlow = isRegistrationFlow;
        }

        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.IsFido2 = true;
            action.Processing = true;
            handler.StartFido2OtpTask(action, this);
            handler.RequestNewInput(action);
        }

        public void DefaultActionData(OnBoardingOtpAction action)
        {
        }
    }
}
