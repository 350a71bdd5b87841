/*
 * Error body extending RestErrorContract's message with an OTP-required flag, an OTP message and a
 * username for the onboarding flow.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    public class OnBoardingRestErrorContract : RestErrorContract
    {
        [JsonPropertyName("otpRequired")]
        public bool OtpRequired { get; set; }

        [JsonPropertyName("otpMessage")]
        public string OtpMessage { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }
    }
}
