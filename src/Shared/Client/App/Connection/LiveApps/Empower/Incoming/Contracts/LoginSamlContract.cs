/*
 * SAML login request with username, provider, a switch-user flag and an optional live app instance
 * identifier parsed as a Guid.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginSamlContract : LoginContract
{
    [JsonPropertyName("username")]
    public string? Username { get; set; }
        
    [JsonPropertyName("provider")]
    public string? Provider { get; set; }

    [JsonPropertyName("switchUser")]
    public bool SwitchUser { get; set; }

    [JsonPropertyName("liveAppInstance")]
    public Guid? LiveAppInstance { get; set; }
}
