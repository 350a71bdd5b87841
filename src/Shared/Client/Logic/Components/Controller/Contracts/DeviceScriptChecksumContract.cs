/*
 * JSON entry naming a device script and its file, with a SHA-256 checksum string read from the
 * "sha256" key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class DeviceScriptChecksumContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("filename")]
        public string Filename { get; set; }

        [JsonPropertyName("sha256")]
        public string ChecksumSha256 { get; set; }
    }
}
