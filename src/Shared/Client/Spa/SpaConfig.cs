/*
 * JSON-mapped "name" and "key" pair with value equality; BuiltIn gives the config named "builtin"
 * with no key.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

public class SpaConfig
{
    private const string BuiltInName = "builtin";

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("key")]
    public string? Key { get; set; }

    public static SpaConfig BuiltIn()
    {
        return new SpaConfig { Name = BuiltInName };
    }

    public override bool Equals(object? obj)
    {
        // The exact type check stops a subclass instance from equaling a base instance. The hash
        // uses the same two fields, so configs that are equal also hash alike.
        return obj is SpaConfig other && other.GetType() == GetType() && Name == other.Name && Key == other.Key;
    }

    public override int GetHashCode()
    {
        return (Name, Key).GetHashCode();
    }
}
