/*
 * Seed for enrolling an authenticator from a shared secret, carrying the secret, barcode, otpauth
 * URL and input type. InitializeAction copies all four onto the OTP action but, unlike the push,
 * FIDO2 and RADIUS seeds, makes no call back into the handler.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class SecretOtp : IOtpSeed
    {
        private readonly string _secret;
        private readonly string _barcode;
        private readonly string _otpAuthUrl;
        private readonly string _inputType;

        public SecretOtp(string secret, string barcode, string otpAuthUrl, string inputType)
        {
            _secret = secret;
            _barcode = barcode;
            _otpAuthUrl = otpAuthUrl;
            _inputType = inputType;
        }

        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.Secret = _secret;
            action.Barcode = _barcode;
            action.OtpUrl = _otpAuthUrl;
            action.InputType = _inputType;
        }

        public void DefaultActionData(OnBoardingOtpAction action)
        {
            // With a null or empty secret nothing is copied, and the onboarding action keeps its
            // current fields.
            if (string.IsNullOrEmpty(_secret)) return;
            action.Secret = _secret;
            action.Barcode = _barcode;
            action.OtpAuthUrl = _otpAuthUrl;
            action.InputType = _inputType;
        }
    }
}
