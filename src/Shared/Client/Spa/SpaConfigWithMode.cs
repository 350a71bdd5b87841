/*
 * Adds a JSON "mode" field, "none" by default, and includes it in equality and hashing, so configs
 * that differ only in mode are not equal.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

public class SpaConfigWithMode : SpaConfig
{
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "none";

    public override bool Equals(object? obj)
    {
        return obj is SpaConfigWithMode other && Mode == other.Mode && base.Equals(other);
    }

    public override int GetHashCode()
    {
        return (Mode, base.GetHashCode()).GetHashCode();
    }
}
