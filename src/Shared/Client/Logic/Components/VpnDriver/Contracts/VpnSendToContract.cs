/*
 * Parameter object for the driver's "send-to" call; the attributes, not the lowercase property
 * names, set the JSON field names.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

public class VpnSendToContract
{
    [JsonPropertyName("id")]
    public string id { get; set; }

    [JsonPropertyName("message")]
    public object message { get; set; }

    [JsonPropertyName("site-id")]
    public string siteId { get; set; }
}
