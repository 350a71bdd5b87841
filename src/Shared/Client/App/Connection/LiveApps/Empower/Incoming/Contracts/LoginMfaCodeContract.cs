/*
 * Carries the one-time code, in a "pin" member, for LoginMfaCodeContractLogic.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginMfaCodeContract
{
    [JsonPropertyName("pin")] public string? Pin { get; set; }
}
