/*
 * Maps a VPN driver control-channel message from JSON: id, "site-id" and a message body kept as a
 * JsonDocument.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

public class VpnDriverControlChannelMessageContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("site-id")]
    public string SiteId { get; set; }

    [JsonPropertyName("message")]
    public JsonDocument Message { get; set; }
}
