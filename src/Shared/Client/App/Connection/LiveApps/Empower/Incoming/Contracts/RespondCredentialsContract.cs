/*
 * Response to a user action identified by the inherited id, adding a password.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondCredentialsContract : UserActionContract
{
    [JsonPropertyName("password")] public string? Password { get; set; }
}
