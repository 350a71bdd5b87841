/*
 * Checks an sdp profile link and turns it into the controller's HTTPS address. The link path is
 * base64url-encoded JSON, which becomes the UrlConfigContract handed back through the out
 * parameter. Each failed check throws a UrlException carrying a DisplayMessages text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Shared.Client.Resources;
using Shared.Utility.Json;

namespace Shared.Client.Url
{
    public static class UrlFormatter
    {
        public const string Scheme = "sdp";

        public static Uri ValidateControllerUrl(string url, IEnumerable<string>? configuringCollectives, out UrlConfigContract urlConfig)
        {
            // Null or blank input fails TryCreate. Uri lowercases the scheme, so an uppercase SDP
            // scheme is accepted.
            if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var link) || link.Scheme != Scheme || string.IsNullOrEmpty(link.Host))
            {
                throw new UrlException($"The profile link '{url}' has no '{Scheme}' scheme or no controller host.", DisplayMessages.InvalidControllerUrl);
            }

            try
            {
                // Converts base64url to base64, then pads to a multiple of four. A 10-character
                // path gets (4 - 2) % 4 = 2 '=' characters, and an 8-character path gets none.
                var data = link.AbsolutePath.Trim('/').Replace('-', '+').Replace('_', '/');
                data = data.PadRight(data.Length + (4 - data.Length % 4) % 4, '=');
                urlConfig = Serializer.ToObject<UrlConfigContract>(Encoding.UTF8.GetString(Convert.FromBase64String(data)));
            }
            catch (Exception e) when (e is FormatException or JsonException or ArgumentException)
            {
                throw new UrlException($"The profile link data could not be read: {e.Message}", DisplayMessages.InvalidControllerUrl);
            }

            // A JSON body of null leaves urlConfig null and fails here too. The fingerprint may
            // use upper- or lowercase hex.
            if (urlConfig?.CaFingerprint == null || !Regex.IsMatch(urlConfig.CaFingerprint, "^[0-9a-fA-F]{64}$"))
            {
                throw new UrlException("The profile link has no valid SHA-256 CA fingerprint.", DisplayMessages.InvalidControllerUrl);
            }

            if (string.IsNullOrEmpty(urlConfig.IdentityProviderName))
            {
                throw new UrlException("The profile link has no identity provider name.", DisplayMessages.InvalidControllerUrl);
            }

            if (configuringCollectives?.Contains(urlConfig.CaFingerprint, StringComparer.InvariantCultureIgnoreCase) ?? false)
            {
                throw new UrlException($"The profiles of '{link.Host}' are controlled by an administrator.", DisplayMessages.ProfilesControlledByAdmin);
            }

            return new UriBuilder(Uri.UriSchemeHttps, link.Host, link.IsDefaultPort ? -1 : link.Port).Uri;
        }
    }
}
