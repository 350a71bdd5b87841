/*
 * Per-site state reported as JSON: the chosen gateway, host, IP, a status string that defaults to
 * disconnected, and a VPN error code.
 */
using System;
using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types
{
    public class SiteStatus
    {
        [JsonPropertyName("gatewayId")]
        public string? GatewayId { get; set; }

        [JsonPropertyName("host")]
        public string? Host { get; set; }

        [JsonPropertyName("ip")]
        public string? Ip { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = "disconnected";

        [JsonPropertyName("vpnErrorCode")]
        public VpnErrorCode VpnErrorCode { get; set; }

        /// <summary>
        /// Parses Status into SiteState ignoring case; text that does not parse is treated as
        /// Disconnected.
        /// </summary>
        [JsonIgnore]
        public SiteState SiteState => Enum.TryParse(Status, true, out SiteState state) ? state : SiteState.Disconnected;

        public override string ToString()
        {
            return $"Status: {Status}, Gateway: {GatewayId}, Host: {Host}, Ip: {Ip}, Error: {VpnErrorCode}";
        }
    }
}
