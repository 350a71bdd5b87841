/*
 * JSON proxy auto-config: a URL string and a persist flag that is false when absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class ProxyAutoConfigContract
    {
        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("persist")]
        public bool Persist { get; set; }
    }
}
