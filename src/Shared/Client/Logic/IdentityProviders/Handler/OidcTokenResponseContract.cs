/*
 * Reply of the controller's OIDC token endpoint; OidcHandler requires the ID and access tokens,
 * while the refresh token may be absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class OidcTokenResponseContract
    {
        [JsonPropertyName("id_token")]
        public string IdToken { get; set; }

        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; }
    }
}
