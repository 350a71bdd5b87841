/*
 * Null-tolerant comparison and display helpers for collections.
 */
namespace Shared.Extensions;

public static class CollectionExtensions
{
    public static bool CaseInsensitiveContains(this IEnumerable<string> items, string item)
    {
        return items.Contains(item, StringComparer.InvariantCultureIgnoreCase);
    }

    public static bool ContentEquals<T>(this IEnumerable<T> items, IEnumerable<T> other)
    {
        // Two nulls are equal and a single null is not. Otherwise order counts, so [1, 2] against
        // [2, 1] is false.
        if (items == null || other == null) return ReferenceEquals(items, other);
        return items.SequenceEqual(other);
    }

    public static bool ContentEquals<TKey, TValue>(this IDictionary<TKey, TValue> items, IDictionary<TKey, TValue> other)
    {
        if (items == null || other == null) return ReferenceEquals(items, other);
        // Order-independent: counts must match and every key must be found in other with an Equals
        // value.
        return items.Count == other.Count &&
               items.All(item => other.TryGetValue(item.Key, out var value) && Equals(item.Value, value));
    }

    public static string ToArrayString<T>(this IEnumerable<T> items)
    {
        return items == null ? "null" : string.Join(", ", items);
    }

    public static string ToQuotedArrayString<T>(this IEnumerable<T> items)
    {
        // ["a", null] becomes "'a', ''", and a null collection becomes "null".
        return items == null ? "null" : string.Join(", ", items.Select(item => $"'{item}'"));
    }
}
