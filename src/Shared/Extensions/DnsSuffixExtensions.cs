/*
 * Reports whether any suffix equals the trusted one after trimming spaces and trailing dots,
 * ignoring case. "corp.example." matches " CORP.example", but "a.corp.example" does not match
 * "corp.example". A blank trusted suffix gives false, after the optional log line.
 */
using Shared.Debug;

namespace Shared.Extensions;

public static class DnsSuffixExtensions
{
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string? trustedDnsSuffix, bool logWhatYouFind)
    {
        var suffixes = dnsSuffixes.ToList();
        if (logWhatYouFind)
        {
            Log.Info($"DNS suffixes found: '{string.Join(", ", suffixes)}'.");
        }

        if (string.IsNullOrWhiteSpace(trustedDnsSuffix))
        {
            return false;
        }

        var trusted = trustedDnsSuffix.Trim().TrimEnd('.');
        return suffixes.Any(suffix => string.Equals(suffix.Trim().TrimEnd('.'), trusted, StringComparison.OrdinalIgnoreCase));
    }
}
