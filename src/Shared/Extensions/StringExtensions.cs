/*
 * String hash that stays the same across runs, unlike string.GetHashCode. Each UTF-16 char is
 * XORed in and then multiplied, with overflow wrapping inside unchecked; an empty string returns
 * the start value.
 */
namespace Shared.Extensions;

public static class StringExtensions
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var c in text)
            {
                hash = (hash ^ c) * 16777619;
            }

            return hash;
        }
    }
}
