/*
 * Carries a "profile" string, null when absent from the JSON.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetProfileContract
{
    [JsonPropertyName("profile")] 
    public string? Profile { get; set; }
}
