/*
 * Configuration request read from JSON with camelCase names: a profile link, password or
 * certificate credentials, a local computer certificate name, and a log level as text. String
 * members have no defaults, so absent JSON fields stay null.
 */
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    public class ConfigurationContract
    {
        [JsonPropertyName("profileLink")]
        public string ProfileLink { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }

        [JsonPropertyName("authenticationCertificatePath")]
        public string AuthenticationCertificatePath { get; set; }

        [JsonPropertyName("authenticationCertificatePassword")]
        public string AuthenticationCertificatePassword { get; set; }

        [JsonPropertyName("localComputerCertificateName")]
        public string LocalComputerCertificateName { get; set; }

        [JsonPropertyName("logLevel")]
        public string LogLevel { get; set; }
    }
}
