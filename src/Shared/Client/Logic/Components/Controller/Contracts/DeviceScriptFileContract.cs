/*
 * JSON entry naming a device script and its file and carrying the file bytes; System.Text.Json
 * reads a byte array from a Base64 string.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class DeviceScriptFileContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("filename")]
        public string Filename { get; set; }

        [JsonPropertyName("file")]
        public byte[] File { get; set; }
    }
}
