/*
 * JSON body for an authentication request. It names the provider, device, hostname and platform,
 * then carries whichever credential fields apply: username and password, signed data, a SAML
 * token, OIDC id and access tokens, an onboarding cookie, an OTP and a state string. No property
 * has a default, so any field the caller leaves unset is null on the object.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class AuthenticationRequestContract
    {
        [JsonPropertyName("providerName")]
        public string ProviderName { get; set; }

        [JsonPropertyName("deviceId")]
        public string DeviceId { get; set; }

        [JsonPropertyName("hostname")]
        public string Hostname { get; set; }

        [JsonPropertyName("platform")]
        public string Platform { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }

        /// <summary>
        /// Nested object of certificate, data and signature strings, serialized under "signedData".
        /// </summary>
        [JsonPropertyName("signedData")]
        public SignedData SignedData { get; set; }

        [JsonPropertyName("samlToken")]
        public string SamlToken { get; set; }

        [JsonPropertyName("oidcIdToken")]
        public string OidcIdToken { get; set; }

        [JsonPropertyName("oidcAccessToken")]
        public string OidcAccessToken { get; set; }

        /// <summary>
        /// The same "onBoardingCookie" key also appears in AuthenticationResponseContract.
        /// </summary>
        [JsonPropertyName("onBoardingCookie")]
        public string OnBoardingCookie { get; set; }

        [JsonPropertyName("otp")]
        public string Otp { get; set; }

        [JsonPropertyName("state")]
        public string State { get; set; }
    }
}
