/*
 * Case-insensitive add and remove on read-only string lists that return new lists and treat null
 * as empty.
 */
namespace Shared.Extensions;

public static class ReadonlyListExtension
{
    public static IReadOnlyList<string> RemoveIfPresent(this IReadOnlyList<string> items, string item)
    {
        return items?.Where(x => !string.Equals(item, x, StringComparison.InvariantCultureIgnoreCase)).ToList() ?? new List<string>();
    }

    public static IReadOnlyList<string> AddIfNotPresent(this IReadOnlyList<string> items, string item)
    {
        // If the item is already present, the same list instance is returned unchanged.
        if (items == null || !items.CaseInsensitiveContains(item))
            return items?.Append(item).ToList() ?? new List<string> { item };

        return items;
    }
}
