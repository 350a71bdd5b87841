/*
 * JSON contract pairing a certificate string with a public key string under "certificate" and
 * "publicKey".
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class CertificateContract
    {
        [JsonPropertyName("certificate")]
        public string Certificate { get; set; }

        [JsonPropertyName("publicKey")]
        public string PublicKey { get; set; }
    }
}
