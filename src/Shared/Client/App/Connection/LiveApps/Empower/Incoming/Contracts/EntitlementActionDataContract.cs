/*
 * One action inside an entitlement: its action and subtype strings plus lists of hosts, ports and
 * types, each null when absent from the JSON.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class EntitlementActionDataContract
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("subtype")]
    public string? Subtype { get; set; }

    [JsonPropertyName("hosts")]
    public List<string>? Hosts { get; set; }

    [JsonPropertyName("ports")]
    public List<string>? Ports { get; set; }

    [JsonPropertyName("types")]
    public List<string>? Types { get; set; }
}
