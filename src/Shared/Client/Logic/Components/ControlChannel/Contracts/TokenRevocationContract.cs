/*
 * JSON notice of a token revocation: token id, reason and an integer time left, which is 0 when
 * absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class TokenRevocationContract
{
	[JsonPropertyName("id")]
	public string? Id { get; set; }

	[JsonPropertyName("reason")]
	public string? Reason { get; set; }

	[JsonPropertyName("timeLeft")]
	public int TimeLeft { get; set; }
}
