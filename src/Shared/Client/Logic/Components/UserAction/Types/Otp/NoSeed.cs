/*
 * Seed that carries only an input type. It copies that type onto OTP or onboarding actions, and
 * for OTP actions it also asks the handler to request input at once.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class NoSeed : IOtpSeed
    {
        private readonly string _inputType;

        public NoSeed(string inputType)
        {
            _inputType = inputType;
        }

        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.InputType = _inputType;
            handler.RequestNewInput(action);
        }

        public void DefaultActionData(OnBoardingOtpAction action)
        {
            action.InputType = _inputType;
        }
    }
}
