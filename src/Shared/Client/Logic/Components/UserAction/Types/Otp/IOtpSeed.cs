/*
 * An OTP seed either initializes an OTP action together with its handler, or fills an on-boarding
 * OTP action with default data.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public interface IOtpSeed
    {
        void InitializeAction(OtpAction action, OtpRemedyHandler handler);

        void DefaultActionData(OnBoardingOtpAction action);
    }
}
