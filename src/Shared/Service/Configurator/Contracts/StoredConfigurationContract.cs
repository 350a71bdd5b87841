/*
 * Wraps a list of configuration entries, read and written as a JSON "configs" array.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    public class StoredConfigurationContract
    {
        /// <summary>
        /// No initializer exists, so Configs stays null when the JSON omits "configs".
        /// </summary>
        [JsonPropertyName("configs")]
        public List<ConfigurationInformationContract> Configs { get; set; }
    }
}
