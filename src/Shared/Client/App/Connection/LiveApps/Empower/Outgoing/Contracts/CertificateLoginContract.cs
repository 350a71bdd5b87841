using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// The certificate list and the selected certificate may both be null.
    /// </summary>
    public class CertificateLoginContract
    {
        [JsonPropertyName("certificates")]
        public List<CertificateContract>? Certificates { get; set; }

        [JsonPropertyName("selectedCertificate")]
        public CertificateContract? SelectedCertificate { get; set; }

        [JsonPropertyName("requirePin")]
        public bool RequirePin { get; set; }

        [JsonPropertyName("pin")]
        public string? Pin { get; set; }
    }
}
