using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Outgoing snapshot of session state. CreateAppModel copies it field by field, so a property
    /// added here must also be set there, or it stays at its default.
    /// </summary>
    public class SessionDetailsContract
    {
        [JsonPropertyName("connected")]
        public bool Connected { get; set; }

        [JsonPropertyName("ip4")]
        public string? Ip4 { get; set; }

        [JsonPropertyName("ip6")]
        public string? Ip6 { get; set; }

        [JsonPropertyName("suspended")]
        public bool Suspended { get; set; }

        [JsonPropertyName("suspendedByPolicy")]
        public bool SuspendedByPolicy { get; set; }

        [JsonPropertyName("username")]
        public string? Username { get; set; }

        [JsonPropertyName("deviceProxyEnabled")]
        public bool DeviceProxyEnabled { get; set; }

        [JsonPropertyName("ringfenceEnabled")]
        public bool RingfenceEnabled { get; set; }

        [JsonPropertyName("portalBannerShown")]
        public bool PortalBannerShown { get; set; }
    }
}
