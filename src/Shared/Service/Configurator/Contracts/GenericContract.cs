/*
 * Success flag with an optional message that is omitted from written JSON when null.
 */
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    public class GenericContract
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Message { get; set; }
    }
}
