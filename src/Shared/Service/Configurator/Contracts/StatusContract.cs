/*
 * ShowDetails is nullable, so an absent field stays distinct from false.
 */
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    public class StatusContract
    {
        [JsonPropertyName("showDetails")]
        public bool? ShowDetails { get; set; }
    }
}
