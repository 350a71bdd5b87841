/*
 * Response to a user action supplying a reason string alongside the inherited id.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondReasonContract : UserActionContract
{
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}
