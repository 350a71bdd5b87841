/*
 * A refresh token and its username, stored as JSON through Serializer. ToJsonString writes the
 * object, and CreateFromJson reads it back.
 */
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Tokens
{
    public class OidcRefreshToken
    {
        [JsonPropertyName("RefreshToken")]
        public string RefreshToken { get; set; }

        [JsonPropertyName("Username")]
        public string Username{ get; set; }

        public static OidcRefreshToken CreateFromJson(string json)
        {
            // Null or empty input yields null instead of a deserialization error.
            if (string.IsNullOrEmpty(json)) return null;
            var contract = Serializer.ToObject<OidcRefreshToken>(json);
            // Copies the two fields into a new instance rather than returning the deserialized
            // object.
            return new OidcRefreshToken
            {
                RefreshToken = contract.RefreshToken,
                Username = contract.Username
            };
        }


        public string ToJsonString()
        {
            return Serializer.ToJson(this);
        }
    }
}
