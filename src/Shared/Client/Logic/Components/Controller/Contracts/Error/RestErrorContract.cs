/*
 * Base JSON error body holding only a message; the other error contracts extend it.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    public class RestErrorContract
    {
        [JsonPropertyName("message")]
        public string Message { get; set; }
    }
}
