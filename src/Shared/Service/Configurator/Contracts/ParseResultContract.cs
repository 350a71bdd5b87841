/*
 * Outcome of one entry: a success flag and a response text, both always written.
 */
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    public class ParseResultContract
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("response")]
        public string Response { get; set; }
    }
}
