/*
 * Helpers over ISystemInformationProvider. One returns DNS suffixes without null, empty or root
 * "." entries. The other takes a snapshot of the loggable claims, calling each provider method
 * once and turning custom claims into JSON through ToJson.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Shared.Utility.Json;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public static class Extension
    {
        public static IEnumerable<string> GetFilteredDnsSuffixes(this ISystemInformationProvider provider) =>
            provider.GetDnsSuffixes().Where(x => !string.IsNullOrEmpty(x) && x != ".");

        /// <summary>
        /// Every call queries the provider again, including interface defaults such as IsElevated
        /// and IsMultiUser for providers that do not override them.
        /// </summary>
        public static LoggableSystemInfoContract GetLoggableSystemInfoContract(this ISystemInformationProvider provider)
        {
            return new LoggableSystemInfoContract
            {
                IsAdmin = provider.IsAdmin(),
                IsElevated = provider.IsElevated(),
                ClientVersion = provider.GetClientVersion(),
                Locale = provider.GetLocale(),
                IsMultiUser = provider.IsMultiUser(),
                CustomClaims = provider.GetCustomClaims().ToJson(),
                IsFirewallEnabled = provider.IsFirewallEnabled(),
            };
        }
    }

    /// <summary>
    /// Properties are init-only, so once built a snapshot keeps the values it collected.
    /// </summary>
    public class LoggableSystemInfoContract
    {
        public bool IsAdmin { get; init; }
        public bool IsElevated { get; init; }
        public string ClientVersion { get; init; }
        public string Locale { get; init; }
        public bool IsMultiUser { get; init; }
        public JsonNode CustomClaims { get; init; }
        public bool IsFirewallEnabled { get; init; }
    }
}
