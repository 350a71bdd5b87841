/*
 * Carries one boolean, "autoStart", which is false when omitted.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetAutoStartContract
{
    [JsonPropertyName("autoStart")] 
    public bool AutoStart { get; set; }
}
