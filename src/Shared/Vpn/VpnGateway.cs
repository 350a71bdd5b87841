/*
 * One gateway of a VPN site. The JSON-mapped fields describe where and how to connect. The ignored
 * fields are health data that stays in memory and is never serialized.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Vpn
{
    public class VpnGateway
    {
        [JsonPropertyName("Id")]
        public string Id { get; set; }

        [JsonPropertyName("Hostname")]
        public string Hostname { get; set; }

        [JsonPropertyName("Port")]
        public int Port { get; set; }

        [JsonPropertyName("Protocol")]
        public string Protocol { get; set; }

        [JsonPropertyName("Weight")]
        public int Weight { get; set; }

        /// <summary>
        /// The fields marked JsonIgnore are left out of the serialized deployment, so they also
        /// play no part in VpnDeployment equality.
        /// </summary>
        [JsonIgnore]
        public int AppsTotal { get; set; }

        [JsonIgnore]
        public int AppsUnhealthy { get; set; }

        /// <summary>
        /// DateTime.MinValue is the default and means no time has been recorded yet.
        /// </summary>
        [JsonIgnore]
        public DateTime AppsHealthTime { get; set; } = DateTime.MinValue;

        [JsonIgnore]
        public DateTime DeadAt { get; set; } = DateTime.MinValue;
    }
}
