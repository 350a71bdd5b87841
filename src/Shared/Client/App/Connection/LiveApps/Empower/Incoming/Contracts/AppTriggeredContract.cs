/*
 * Request body whose "id" value AppTriggeredContractLogic forwards to the action center.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class AppTriggeredContract
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}
