/*
 * JSON contract carrying one address string per IP family, mapped from the "v4" and "v6" keys.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class AllocatedIpContract
    {
        [JsonPropertyName("v4")]
        public string V4 { get; set; }

        [JsonPropertyName("v6")]
        public string V6 { get; set; }
    }
}
