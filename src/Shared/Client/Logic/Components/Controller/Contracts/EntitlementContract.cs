/*
 * JSON entitlement with a name, condition strings, a list of actions, policy names and a primary
 * site.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class EntitlementContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("conditions")]
        public List<string> Conditions { get; set; }

        [JsonPropertyName("actions")]
        public List<EntitlementActionContract> Actions { get; set; }

        /// <summary>
        /// Both a shortcut list and a single shortcut are mapped, under "appShortcuts" and
        /// "appShortcut"; either or both may be absent and stay null.
        /// </summary>
        [JsonPropertyName("appShortcuts")]
        public List<AppShortcutContract> AppShortcuts { get; set; }

        [JsonPropertyName("appShortcut")]
        public AppShortcutContract AppShortcut { get; set; }

        [JsonPropertyName("policyNames")]
        public List<string> PolicyNames { get; set; }

        [JsonPropertyName("primarySite")]
        public string PrimarySite { get; set; }
    }
}
