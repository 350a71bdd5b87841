/*
 * Username and password login request; the two flags default to false when the JSON omits them,
 * and LoginCredentialsContractLogic copies all four members.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCredentialsContract : LoginContract
{
    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("password")]
    public string? Password { get; set; }

    [JsonPropertyName("rememberMe")]
    public bool RememberMe { get; set; }

    [JsonPropertyName("useStoredCredentials")]
    public bool UseStoredCredentials { get; set; }
}
