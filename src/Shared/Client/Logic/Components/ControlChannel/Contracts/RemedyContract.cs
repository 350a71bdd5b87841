/*
 * JSON shape of one remedy action: type and message, plus action identifier, claim suffix,
 * provider id, name and display name. All of these are strings, and each is null when its key is
 * absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class RemedyContract
{
	[JsonPropertyName("type")]
	public string? Type { get; set; }

	[JsonPropertyName("message")]
	public string? Message { get; set; }

	[JsonPropertyName("actionIdentifier")]
	public string? ActionIdentifier { get; set; }

	[JsonPropertyName("claimSuffix")]
	public string? ClaimSuffix { get; set; }

	[JsonPropertyName("providerId")]
	public string? ProviderId { get; set; }

	[JsonPropertyName("name")]
	public string? Name { get; set; }

	[JsonPropertyName("displayName")]
	public string? DisplayName { get; set; }
}
