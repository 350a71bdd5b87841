/*
 * Carries a site id and a gateway id as a JSON object, with the config id always set to the fixed
 * value given in the constructor.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

public class DisconnectedGateway
{
    [JsonPropertyName("id")]
    public string ConfigId { get; }

    [JsonPropertyName("site-id")]
    public string SiteId { get; }

    [JsonPropertyName("gw-id")]
    public string GatewayId { get; }

    public DisconnectedGateway(string siteId, string gatewayId)
    {
        ConfigId = "staticid";
        SiteId = siteId;
        GatewayId = gatewayId;
    }
}
