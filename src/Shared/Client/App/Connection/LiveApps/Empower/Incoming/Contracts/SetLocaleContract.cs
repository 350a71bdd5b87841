/*
 * Carries a "locale" string, null when absent from the JSON.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetLocaleContract
{
    [JsonPropertyName("locale")] 
    public string? Locale { get; set; }
}
