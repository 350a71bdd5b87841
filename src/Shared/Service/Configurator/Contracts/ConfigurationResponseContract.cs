/*
 * Overall success plus one ParseResultContract per entry. Results has no condition that omits it
 * when null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    public class ConfigurationResponseContract
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("results")]
        public List<ParseResultContract> Results { get; set; }
    }
}
