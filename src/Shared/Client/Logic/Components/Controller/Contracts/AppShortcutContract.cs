/*
 * JSON contract for a named shortcut with a description, an integer colour code and a URL; each
 * property maps to the camel-case key on its attribute.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class AppShortcutContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("colorCode")]
        public int ColorCode { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }
    }
}
