/*
 * Certificate login request; the thumbprint, pin and cancelPin values are read by different logic
 * classes, and both bools default to false when omitted.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCertificateContract : LoginContract
{
    [JsonPropertyName("thumbprint") ]
    public string? Thumbprint { get; set; }

    [JsonPropertyName("pin") ]
    public string? Pin { get; set; }

    [JsonPropertyName("cancelPin") ]
    public bool CancelPin { get; set; }
        
    [JsonPropertyName("refresh") ]
    public bool Refresh { get; set; }
}
