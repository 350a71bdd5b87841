/*
 * JSON description of an identity provider: a Guid id, name, type string, redirect URL and a list
 * of certificate priority entries, each a type and value pair.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class ProviderNameObject
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("redirectUrl")]
        public string RedirectUrl { get; set; }

        [JsonPropertyName("certificatePriorities")]
        public List<CertificatePrioritiesContract> CertificatePriorities { get; set; }
    }
}
