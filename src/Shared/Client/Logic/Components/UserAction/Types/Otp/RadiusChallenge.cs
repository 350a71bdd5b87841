/*
 * Seed for a RADIUS challenge, carrying the server's message, state, timeout and expected input
 * type. InitializeAction copies the state, timeout and input type onto the OTP action and requests
 * input. The message is private and is read only by the static placeholder helper.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class RadiusChallenge : OtpSeedWithTimeout
    {
        public const string RadiusMessagePlaceholder = "%RADIUS_MESSAGE%";

        private string ResponseMessage { get; }

        public string State { get; }
        public string InputType { get; }

        public RadiusChallenge(string responseMessage, string state, int timeout, string inputType)
        {
            ResponseMessage = responseMessage;
            State = state;
            Timeout = timeout;
            InputType = inputType;
        }

        public override void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.RadiusState = State;
            action.Timeout = Timeout;
            action.InputType = InputType;
            handler.RequestNewInput(action);
        }

        public override void DefaultActionData(OnBoardingOtpAction action)
        {
            action.InputType = InputType;
        }

        /// <summary>
        /// Replaces %RADIUS_MESSAGE% with the seed's response message, turning line breaks into
        /// &lt;br/&gt;. CRLF is replaced first, so "a\r\nb" gets one break, not two. A non-RADIUS
        /// seed or a null response inserts an empty string, and a null message returns null.
        /// </summary>
        public static string ReplaceRadiusMessagePlaceholder(string message, IOtpSeed seed) =>
            message?.Replace(
                RadiusMessagePlaceholder,
                (seed as RadiusChallenge)?.ResponseMessage?.Replace("\r\n", "<br/>").Replace("\n", "<br/>")
                .Replace("\r", "<br/>") ?? string.Empty);
    }
}
