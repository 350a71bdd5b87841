/*
 * Central JSON helpers over System.Text.Json. By default they write camelCase property names and
 * match names case-insensitively on read.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Shared.Utility.Json;

public static class Serializer
{
    private static readonly JsonSerializerOptions DefaultSettings = new JsonSerializerOptions()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Unlike the defaults, this keeps property names as declared and only adds indentation.
    /// </summary>
    public static readonly JsonSerializerOptions IndentedJson = new JsonSerializerOptions() { WriteIndented = true };

    public static string ToJson(this object data, JsonSerializerOptions? customOptions = null)
    {
        return JsonSerializer.Serialize(data, customOptions ?? DefaultSettings);
    }

    public static T? ToObject<T>(this string jsonString, JsonSerializerOptions? customOptions = null)
    {
        try
        {
            // A JSON literal null deserializes to null rather than throwing.
            return JsonSerializer.Deserialize<T>(jsonString, customOptions ?? DefaultSettings);
        }
        catch (JsonException e)
        {
            // Only this method turns a JsonException into a FormatException, putting the whole
            // JSON text into the message; the other readers let JsonException through.
            throw new FormatException($"Json not formatted correctly '{jsonString}'", e);
        }
    }

    public static object? ToObjectFromType(string jsonString, Type type)
    {
        return JsonSerializer.Deserialize(jsonString, type, DefaultSettings);
    }

    public static T? ToTypeFromObject<T>(JsonNode container)
    {
        return JsonSerializer.Deserialize<T>(container, DefaultSettings);
    }

    public static List<T>? ToArray<T>(string jsonString)
    {
        return JsonSerializer.Deserialize<List<T>>(jsonString, DefaultSettings);
    }
}
