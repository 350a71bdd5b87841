/*
 * JSON authorization request pairing a device claims token with a list of device script strings.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class AuthorizationRequestContract
    {
        [JsonPropertyName("deviceClaimsToken")]
        public string DeviceClaimsToken { get; set; }

        [JsonPropertyName("deviceScripts")]
        public List<string> DeviceScripts { get; set; }
    }
}
