using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Login view payload sent to the Empower front end as JSON. The JsonPropertyName strings are
    /// the wire names: renaming a C# property leaves the output unchanged, while editing an
    /// attribute string changes the field the receiver sees.
    /// </summary>
    public class LoginViewContract
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("rememberMe")]
        public bool RememberMe { get; set; }

        [JsonPropertyName("useStoredCredentials")]
        public bool UseStoredCredentials { get; set; }

        [JsonPropertyName("username")]
        public string? Username { get; set; }

        [JsonPropertyName("provider")]
        public string? Provider { get; set; }

        [JsonPropertyName("certificateLogin")]
        public CertificateLoginContract? CertificateLogin { get; set; }

        [JsonPropertyName("externalProcessing")]
        public bool ExternalProcessing { get; set; }

        [JsonPropertyName("externalErrorMessage")]
        public string? ExternalErrorMessage { get; set; }

        [JsonPropertyName("logoutMessage")]
        public string? LogoutMessage { get; set; }

        [JsonPropertyName("autoLoginOngoing")]
        public bool AutoLoginOngoing { get; set; }
    }
}
