/*
 * Response to a user action with a "pin" member declared as a field defaulting to null.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondMfaContract : UserActionContract
{
    [JsonPropertyName("pin")] public string? Pin = null;
}
