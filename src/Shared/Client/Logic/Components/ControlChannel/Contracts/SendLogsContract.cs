/*
 * JSON payload asking for logs, carrying an id and a hostname.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class SendLogsContract
{
	[JsonPropertyName("id")]
	public string? Id { get; set; }

	[JsonPropertyName("hostname")]
	public string? Hostname { get; set; }
}
