/*
 * Per-setting report with an identifier, a configured flag and a response text. Value is left out
 * of written JSON when null, while the other three fields are always written.
 */
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    public class ConfigurationInformationContract
    {
        [JsonPropertyName("identifier")]
        public string Identifier { get; set; }

        [JsonPropertyName("configured")]
        public bool Configured { get; set; }

        [JsonPropertyName("response")]
        public string Response { get; set; }

        [JsonPropertyName("value")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Value { get; set; }
    }
}
