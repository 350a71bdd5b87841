/*
 * One entitlement as serialized to JSON: name, site and primary site, plus optional lists of
 * actions and conditions; every member is null when absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class EntitlementDataContract
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("site")]
    public string? Site { get; set; }

    [JsonPropertyName("primarySite")]
    public string? PrimarySite { get; set; }

    [JsonPropertyName("actions")]
    public List<EntitlementActionDataContract>? Actions { get; set; }

    [JsonPropertyName("conditions")]
    public List<string>? Conditions { get; set; }
}
