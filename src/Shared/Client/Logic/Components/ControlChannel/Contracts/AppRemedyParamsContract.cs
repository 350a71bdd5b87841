/*
 * JSON parameters of an app remedy. The property ClaimsSuffix is bound to the JSON key
 * 'claimSuffix', so the attribute decides the wire name, not the property name.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class AppRemedyParamsContract
{
	[JsonPropertyName("actionIdentifier")]
	public string? ActionIdentifier { get; set; }

	[JsonPropertyName("message")]
	public string? Message { get; set; }

	[JsonPropertyName("claimSuffix")]
	public string? ClaimsSuffix { get; set; }

	[JsonPropertyName("providerId")]
	public string? ProviderId { get; set; }
}
