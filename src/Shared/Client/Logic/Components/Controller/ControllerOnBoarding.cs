/*
 * Builds the key for an on-boarding cookie. The key is "onboardingcookie-", then the CA
 * certificate's lower-case SHA-256 thumbprint in colon-separated pairs, then a user section from
 * the identity provider, then the device id. Without a user section there is no key.
 */
using System.Text.RegularExpressions;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOnBoarding
    {
        public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, IdentityProvider provider, DeviceInfo deviceInfo)
        {
            var userSection = provider.CreateDistinguishedOnBoardingCookieKey();
            return DistinguishedOnBoardingCookieKey(caCertificate, userSection, deviceInfo);
        }

        public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, string? userSection, DeviceInfo deviceInfo)
        {
            if (string.IsNullOrEmpty(userSection))
            {
                return null;
            }
            var prefix = GetOnBoardingPrefix(caCertificate);
            return $"{prefix}-{userSection}-{deviceInfo.DeviceId}";
        }

        public static string GetOnBoardingPrefix(string? caCertificate)
        {
            var caFingerprint = caCertificate!.GetSha256ThumbprintLower();
            // The regex puts a colon after every two characters except the last pair, e.g.
            // "ab12cd" becomes "ab:12:cd".
            return "onboardingcookie-" + Regex.Replace(caFingerprint.ToLower(), "(..(?!$))", "$1:");
        }
    }
}
