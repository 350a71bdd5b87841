/*
 * JSON list of unreachable sites plus a version. Version is left out when serializing its default
 * of 0, so a version-0 message carries only the sites.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class UnreachableSitesContract : IGatewayContract
{
	[JsonPropertyName("sites")]
	public IEnumerable<string>? Sites { get; set; }

	[JsonPropertyName("version")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int Version { get; set; }
}
