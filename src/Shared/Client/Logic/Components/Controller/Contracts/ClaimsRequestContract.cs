/*
 * JSON request for claims from one provider, identified by a Guid, with a claim suffix plus
 * optional credential fields also found in the authentication request: OTP, state, password, a
 * SAML token, OIDC id and access tokens, and signed data. Fields left unset stay null.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class ClaimsRequestContract
    {
        [JsonPropertyName("providerId")]
        public Guid ProviderId { get; set; }

        [JsonPropertyName("claimSuffix")]
        public string ClaimSuffix { get; set; }

        [JsonPropertyName("otp")]
        public string Otp { get; set; }

        [JsonPropertyName("state")]
        public string State { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }

        [JsonPropertyName("samlToken")]
        public string SamlToken { get; set; }

        [JsonPropertyName("oidcIdToken")]
        public string OidcIdToken { get; set; }

        [JsonPropertyName("oidcAccessToken")]
        public string OidcAccessToken { get; set; }

        [JsonPropertyName("signedData")]
        public SignedData SignedData { get; set; }
    }
}
