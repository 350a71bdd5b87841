/*
 * Site entry for status output that lists entitlement names, whereas the Site record keeps only
 * EntitlementCount.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    public class SiteDetails
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("gateway")]
        public string Gateway { get; set; }

        [JsonPropertyName("connected")]
        public bool Connected { get; set; }

        [JsonPropertyName("entitlements")]
        public List<string> Entitlements { get; set; }
    }
}
