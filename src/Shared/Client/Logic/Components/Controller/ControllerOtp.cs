/*
 * Picks the OTP failure text: a fault other than invalid input gives InternalError, invalid push
 * or FIDO2 input gives AdditionalAuthenticationFailed, and other invalid input gives InvalidOtp.
 */
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOtp
    {
        public static string GetOtpErrorMessage(bool isPush, bool isFIDO2, bool isInvalidInput)
        {
            var failMessage = DisplayMessages.InvalidOtp;
            if (!isInvalidInput)
            {
                failMessage = DisplayMessages.InternalError;
            } else if (isPush || isFIDO2)
            {
                failMessage = DisplayMessages.AdditionalAuthenticationFailed;
            }
            return failMessage;
        }
    }
}
