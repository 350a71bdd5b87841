using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Status sent to the web side. The DNS lists are nullable, so a null list and an empty list
    /// serialize differently (null versus []).
    /// </summary>
    public class WebStatusContract
    {
        [JsonPropertyName("loggedIn")]
        public bool LoggedIn { get; set; }

        [JsonPropertyName("distinguishedName")]
        public string? DistinguishedName { get; set; }

        [JsonPropertyName("dnsServers")]
        public List<string>? DnsServers { get; set; }

        [JsonPropertyName("dnsSearchDomains")]
        public List<string>? DnsSearchDomains { get; set; }

        [JsonPropertyName("idpDnsServers")]
        public List<string>? IdpDnsServers { get; set; }

        [JsonPropertyName("idpDnsSearchDomains")]
        public List<string>? IdpDnsSearchDomains { get; set; }

        [JsonPropertyName("blockLocalDnsRequests")]
        public bool BlockLocalDnsRequests { get; set; }
    }
}
