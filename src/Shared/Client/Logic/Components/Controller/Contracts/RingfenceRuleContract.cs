/*
 * JSON ringfence rule holding only a name string read from "name".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class RingfenceRuleContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
    }
}
