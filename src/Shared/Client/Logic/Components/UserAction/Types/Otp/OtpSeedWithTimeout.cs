/*
 * Base for OTP seeds that also carry a timeout, which only derived classes can set.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public abstract class OtpSeedWithTimeout : IOtpSeed
    {
        public abstract void InitializeAction(OtpAction action, OtpRemedyHandler handler);
        public int Timeout { get; protected set; }
        public abstract void DefaultActionData(OnBoardingOtpAction action);
    }
}
