/*
 * JSON group of alternative remedy actions with an id and a display name. Actions starts as an
 * empty list, so a missing key leaves it empty instead of null.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class OneOfContract
{
	[JsonPropertyName("groupId")]
	public string? GroupId { get; set; }

	[JsonPropertyName("displayName")]
	public string? DisplayName { get; set; }

	[JsonPropertyName("actions")]
	public List<RemedyContract> Actions { get; set; } = new();
}
