/*
 * A JSON shape that reads only the "sub" claim out of a token payload.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts
{
    public class CrowdStrikeContract
    {
        [JsonPropertyName("sub")]
        public string Sub { get; set; }
    }
}
