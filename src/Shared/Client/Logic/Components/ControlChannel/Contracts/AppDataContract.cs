/*
 * JSON shape of one app data entry: name, description, URL and an integer color code, which is 0
 * when the key is absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class AppDataContract
{
	[JsonPropertyName("name")]
	public string? Name { get; set; }

	[JsonPropertyName("description")]
	public string? Description { get; set; }

	[JsonPropertyName("url")]
	public string? Url { get; set; }

	[JsonPropertyName("colorCode")]
	public int ColorCode { get; set; }
}
