/*
 * JSON shape of an "apps" object mapping string keys to app contracts.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class AppsContract
{
	[JsonPropertyName("apps")]
	public Dictionary<string, AppContract>? Apps { get; set; }
}
