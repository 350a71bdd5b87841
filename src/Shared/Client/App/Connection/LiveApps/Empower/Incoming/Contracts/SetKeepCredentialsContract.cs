/*
 * Carries one boolean, "keepCredentials", which is false when the JSON omits it.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetKeepCredentialsContract
{
    [JsonPropertyName("keepCredentials")] 
    public bool KeepCredentials { get; set; }
}
