/*
 * JSON payload for a removed session, with an optional reason string.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class SessionRemovedContract
{
	[JsonPropertyName("reason")]
	public string? Reason { get; set; }
}
