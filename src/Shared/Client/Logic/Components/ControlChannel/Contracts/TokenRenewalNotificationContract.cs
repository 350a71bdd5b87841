/*
 * JSON notice of a token renewal: token id and an integer time left, which is 0 when absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class TokenRenewalNotificationContract
{
	[JsonPropertyName("id")]
	public string? Id { get; set; }

	[JsonPropertyName("timeLeft")]
	public int TimeLeft { get; set; }
}
