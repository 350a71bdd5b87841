/*
 * A JSON shape, marked as a gateway control-channel contract, that carries a claims token under
 * "claimsToken". The entitlement token, untrusted claims token and version are left out of the
 * written JSON while they hold their default values (null, or zero for the version).
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Tokens.Contracts
{
    public class AuthTokenContract : IGatewayContract
    {
        [JsonPropertyName("claimsToken")]
        public string ClaimsToken { get; set; }
        [JsonPropertyName("entitlementToken")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string EntitlementToken { get; set; }

        [JsonPropertyName("untrustedClaimsToken")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string UntrustedClaimsToken { get; set; }

        /// <summary>
        /// With the WhenWritingDefault condition, a version of 0 produces no "version" key at all.
        /// </summary>
        [JsonPropertyName("version")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Version { get; set; }
    }
}
