/*
 * JSON OTP setup data: type, secret, barcode, otpauth URL, input type, whether to send the
 * password, a timeout, message, state, challenge and a registration flag.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class OtpSeedContract
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("secret")]
        public string Secret { get; set; }

        [JsonPropertyName("barcode")]
        public string Barcode { get; set; }

        [JsonPropertyName("otpAuthUrl")]
        public string OtpAuthUrl { get; set; }

        [JsonPropertyName("inputType")]
        public string InputType { get; set; }

        [JsonPropertyName("sendPassword")]
        public bool SendPassword { get; set; }

        /// <summary>
        /// Integer timeout whose unit is not defined in this contract; a missing key gives 0.
        /// </summary>
        [JsonPropertyName("timeout")]
        public int Timeout { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        /// <summary>
        /// State string, also sent under the same key in the authentication and claims requests.
        /// </summary>
        [JsonPropertyName("state")]
        public string State { get; set; }

        [JsonPropertyName("challenge")]
        public string Challenge { get; set; }

        [JsonPropertyName("registration")]
        public bool Registration { get; set; }
    }
}
