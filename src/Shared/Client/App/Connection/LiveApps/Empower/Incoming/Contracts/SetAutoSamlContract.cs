/*
 * Carries one boolean, "autoSaml", which is false when omitted.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetAutoSamlContract
{
    [JsonPropertyName("autoSaml")] 
    public bool AutoSaml { get; set; }
}
