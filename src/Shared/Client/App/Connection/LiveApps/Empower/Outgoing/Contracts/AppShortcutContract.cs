/*
 * JSON shape of one app shortcut, with camelCase wire names fixed by JsonPropertyName. It carries
 * the shortcut's identity, its site names, its description and blocked-description lines, the
 * target URI, a numeric color, availability and connecting flags, and the list of remedies.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class AppShortcutContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("siteName")]
        public string SiteName { get; set; }

        [JsonPropertyName("siteShortName")]
        public string SiteShortName { get; set; }

        [JsonPropertyName("entitlementName")]
        public string EntitlementName { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        /// <summary>
        /// Written as a JSON array of strings, so a blocked explanation can span several entries.
        /// </summary>
        [JsonPropertyName("blockedDescription")]
        public string[] BlockedDescription { get; set; }

        [JsonPropertyName("uri")]
        public string Uri { get; set; }

        /// <summary>
        /// Serialized as a JSON number, not as a color string.
        /// </summary>
        [JsonPropertyName("colorCode")]
        public int ColorCode { get; set; }

        [JsonPropertyName("isAvailable")]
        public bool IsAvailable { get; set; }

        [JsonPropertyName("isConnecting")]
        public bool IsConnecting { get; set; }

        [JsonPropertyName("primarySiteName")]
        public string PrimarySiteName { get; set; }

        /// <summary>
        /// Each entry is written as a nested object in the AppShortcutRemedyContract shape.
        /// </summary>
        [JsonPropertyName("remedies")]
        public List<AppShortcutRemedyContract> Remedies { get; set; }
    }
}
