/*
 * An immutable gateway description with JSON property names, which compares by value across all
 * four fields.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

public readonly struct Gateway
{
    [JsonPropertyName("id")]
    public string Id { get; }

    [JsonPropertyName("address")]
    public string Address { get; }

    [JsonPropertyName("protocol")]
    public string Protocol { get; } // TCP|UDP as of now

    [JsonPropertyName("weight")]
    public int Weight { get; }

    public Gateway(string id, string address, string protocol, int weight)
    {
        Id = id;
        Address = address;
        Protocol = protocol;
        Weight = weight;
    }

    public override string ToString()
    {
        return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
    }

    /// <summary>
    /// Both the operators and Equals(object) delegate here. string.Equals accepts nulls, so
    /// default(Gateway) instances compare equal to each other.
    /// </summary>
    private bool Equals(Gateway other)
    {
        return 
            Weight == other.Weight &&
            string.Equals(Protocol, other.Protocol) &&
            string.Equals(Address, other.Address) &&
            string.Equals(Id, other.Id);
    
    }

    public override bool Equals(object? obj)
    {
        return obj is Gateway other && Equals(other);
    }

    /// <summary>
    /// This uses the same four fields as Equals, so equal gateways hash alike. unchecked lets the
    /// multiplications wrap around on overflow instead of throwing, and null strings contribute 0.
    /// Example: for weight 1 with all three strings null, the hash is 1*397^3.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            int hashCode = Weight;
            hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
            return hashCode;
        }
    }

    /// <summary>
    /// The operators add no logic of their own, so == and Equals always agree.
    /// </summary>
    public static bool operator ==(Gateway left, Gateway right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(Gateway left, Gateway right)
    {
        return !left.Equals(right);
    }
}
