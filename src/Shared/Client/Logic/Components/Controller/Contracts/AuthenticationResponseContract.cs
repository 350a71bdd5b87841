/*
 * JSON result of authentication: a claims token, an onboarding cookie, an optional password
 * warning, lists of on-demand claims and device script checksums, and inactivity settings.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class AuthenticationResponseContract
    {
        [JsonPropertyName("claimsToken")]
        public string ClaimsToken { get; set; }

        [JsonPropertyName("onBoardingCookie")]
        public string OnBoardingCookie { get; set; }

        [JsonPropertyName("passwordWarning")]
        public PasswordWarningContract PasswordWarning { get; set; }

        [JsonPropertyName("onDemandClaims")]
        public List<OnDemandClaimContract> OnDemandClaims { get; set; }

        [JsonPropertyName("deviceScripts")]
        public List<DeviceScriptChecksumContract> DeviceScripts { get; set; }

        /// <summary>
        /// Plain int, so a missing key deserializes as 0 rather than null.
        /// </summary>
        [JsonPropertyName("inactivityTimeoutMinutes")]
        public int InactivityTimeoutMinutes { get; set; }

        [JsonPropertyName("networkInactivityTimeoutEnabled")]
        public bool NetworkInactivityTimeoutEnabled { get; set; }
    }
}
