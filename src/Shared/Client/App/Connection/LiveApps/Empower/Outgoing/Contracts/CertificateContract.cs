using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Certificate details sent to the UI. The wire names come from JsonPropertyName, so renaming a
    /// C# property leaves the JSON unchanged.
    /// </summary>
    public class CertificateContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("thumbprint")]
        public string Thumbprint { get; set; }

        [JsonPropertyName("issuer")]
        public string Issuer { get; set; }

        [JsonPropertyName("subjectAlternativeName")]
        public string SubjectAlternativeName { get; set; }

        /// <summary>
        /// Validity dates travel as strings, not as DateTime values.
        /// </summary>
        [JsonPropertyName("validFrom")]
        public string ValidFrom { get; set; }

        [JsonPropertyName("validTo")]
        public string ValidTo { get; set; }

        [JsonPropertyName("hasPriority")]
        public bool HasPriority { get; set; }
    }
}
