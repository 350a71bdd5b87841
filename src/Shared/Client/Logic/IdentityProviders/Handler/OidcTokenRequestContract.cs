/*
 * Request body for the controller's OIDC token endpoint, one shape for both grants: code and
 * redirect_uri go with authorization_code, refresh_token with refresh_token, and null fields are
 * left out of the JSON so each request carries only its grant's fields.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class OidcTokenRequestContract
    {
        public const string AuthorizationCodeGrant = "authorization_code";
        public const string RefreshTokenGrant = "refresh_token";

        [JsonPropertyName("grant_type")]
        public string GrantType { get; set; }

        [JsonPropertyName("code")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Code { get; set; }

        [JsonPropertyName("redirect_uri")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string RedirectUri { get; set; }

        [JsonPropertyName("refresh_token")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string RefreshToken { get; set; }

        [JsonPropertyName("provider")]
        public string Provider { get; set; }
    }
}
