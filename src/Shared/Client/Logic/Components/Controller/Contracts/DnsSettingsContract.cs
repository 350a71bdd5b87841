/*
 * JSON DNS settings: a list of server strings and a list of search-domain strings, each null when
 * absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class DnsSettingsContract
    {
        [JsonPropertyName("servers")]
        public List<string> Servers { get; set; }

        [JsonPropertyName("searchDomains")]
        public List<string> SearchDomains { get; set; }
    }
}
