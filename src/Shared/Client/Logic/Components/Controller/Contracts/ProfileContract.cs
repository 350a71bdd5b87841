/*
 * JSON profile entry with a name, URL and optional group id and name; ProfileConfiguration builds
 * from it and falls back when name fields are null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class ProfileContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("groupId")]
        public string GroupId { get; set; }

        [JsonPropertyName("groupName")]
        public string GroupName { get; set; }
    }
}
