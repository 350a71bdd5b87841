/*
 * JSON shape of an app with display name, status, one app data item, a list of app data items and
 * remedies; any member missing from the JSON stays null.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class AppContract
{
	[JsonPropertyName("displayName")]
	public string? DisplayName { get; set; }

	[JsonPropertyName("status")]
	public string? Status { get; set; }

	[JsonPropertyName("appData")]
	public AppDataContract? AppData { get; set; }

	[JsonPropertyName("appDatas")]
	public List<AppDataContract>? AppDatas { get; set; }

	[JsonPropertyName("remedies")]
	public List<AppRemedyContract>? Remedies { get; set; }
}
