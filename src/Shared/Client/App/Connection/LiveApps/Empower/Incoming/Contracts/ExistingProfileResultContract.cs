using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Result payload holding a profile name, serialized as "name" and possibly null.
/// </summary>
public class ExistingProfileResultContract
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }
}
