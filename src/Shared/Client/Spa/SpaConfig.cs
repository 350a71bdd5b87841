using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

public class SpaConfig
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("key")]
    public string? Key { get; set; }

    public override bool Equals(object? obj)
    {
        return obj is SpaConfig other && Name == other.Name && Key == other.Key;
    }

    public override int GetHashCode()
    {
        return (Name, Key).GetHashCode();
    }
}
