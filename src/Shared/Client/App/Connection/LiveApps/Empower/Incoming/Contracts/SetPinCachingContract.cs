/*
 * Carries one boolean, "pinCaching", which is false when the JSON omits it.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetPinCachingContract
{
    [JsonPropertyName("pinCaching")] 
    public bool PinCaching { get; set; }
}
