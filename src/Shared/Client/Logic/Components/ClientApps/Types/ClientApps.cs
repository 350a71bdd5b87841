/*
 * Defines the app models shared by parsing, storage and the shortcut list. AppShortcutStore keeps
 * one shortcut list per key: Add replaces a key, Merge keeps existing keys, and all shortcuts come
 * back sorted by name. ClientApp is an immutable view of one app with its status, data and
 * remedies. From those remedies it derives whether it is blocked and which messages explain the
 * block.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Remedies;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    public class AppShortcutStore
    {
        private Dictionary<string, List<AppShortcut>> SiteAppShortcuts { get; }

        public AppShortcutStore()
        {
            SiteAppShortcuts = new Dictionary<string, List<AppShortcut>>();
        }

        public IEnumerable<AppShortcut> GetShortcuts()
        {
            var allShortcuts = new List<AppShortcut>();
            foreach (var appShortcuts in SiteAppShortcuts.Values)
            {
                allShortcuts.AddRange(appShortcuts);
            }

            // Sorting runs over the flattened copy when the result is enumerated. OrderBy is
            // stable, so equal names keep their flattened order.
            return allShortcuts.OrderBy(shortcut => shortcut.Name);
        }

        public void Add(string id, List<AppShortcut> shortcuts)
        {
            if (SiteAppShortcuts.ContainsKey(id))
            {
                SiteAppShortcuts.Remove(id);
            }

            SiteAppShortcuts.Add(id, shortcuts);
        }

        public void Clear()
        {
            SiteAppShortcuts.Clear();
        }

        /// <summary>
        /// Example: this store holds A and B, and newStore holds B and C. Afterwards this store has
        /// its own A and B, plus C as newStore's list instance, not a copy.
        /// </summary>
        public void Merge(AppShortcutStore newStore)
        {
            foreach (var (key, value) in newStore.SiteAppShortcuts)
            {
                if (SiteAppShortcuts.ContainsKey(key))
                {
                    continue;
                }
                
                Add(key, value);
            }
        }
    }

    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public readonly struct ClientApp
    {
        public string Id { get; }
        public string EntitlementName { get; }
        public string SiteName { get; }
        public string SiteShortName { get; }
        public string DisplayName { get; }
        /// <summary>
        /// Messages of active display-message remedies. Null when Remedies is null, and an empty
        /// array when none qualify.
        /// </summary>
        public string[] BlockedDescription => Remedies?
            .Where(remedy => remedy.Active && RemedyType.GetRemedyType(remedy).IsDisplayMessage())
            .Select(displayMessage => displayMessage.Params.Message)
            .ToArray();
        public ClientAppStatus Status { get; }
        public ClientAppData Data { get; }
        public List<ClientAppRemedy> Remedies { get; }

        public ClientApp(string id, string entitlementName, string siteName, string siteShortName, string displayName,
            ClientAppStatus status, ClientAppData data, List<ClientAppRemedy> remedies)
        {
            Id = id;
            EntitlementName = entitlementName;
            SiteName = siteName;
            SiteShortName = siteShortName;
            DisplayName = displayName;
            Status = status;
            Data = data;
            Remedies = remedies;
        }

        public override string ToString()
        {
            // Example output: 'e1-Mail' - Blocked
            return "'" + Id + "' - " + Enum.GetName(typeof(ClientAppStatus), Status);
        }

        /// <summary>
        /// A Blocked status blocks outright. A Remedy status blocks only while some active
        /// display-message remedy has no group id, so grouped remedies do not block on their own.
        /// Other statuses return false.
        /// </summary>
        public bool IsBlocked()
        {
            if (Status == ClientAppStatus.Blocked)
            {
                return true;
            }

            if (Status == ClientAppStatus.Remedy)
            {
                var importantRemedy = Remedies.Any(remedy =>
                    RemedyType.GetRemedyType(remedy).IsDisplayMessage() && remedy.Active && !remedy.IsOneOf());
                if (importantRemedy)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public struct ClientAppData
    {
        public string Description { get; }
        public string Uri { get; }
        /// <summary>
        /// Holds the contract's ColorCode unchanged.
        /// </summary>
        public int Color { get; }


        public ClientAppData(string description, string uri, int color)
        {
            Description = description;
            Uri = uri;
            Color = color;
        }
    }

    public readonly struct ClientAppRemedy
    {
        public string Type { get; }
        public bool Active { get; }
        public string GroupId { get; }
        public ClientAppRemedyParams Params { get; }


        public ClientAppRemedy(string type, bool active, string groupId, ClientAppRemedyParams appRemedyParams)
        {
            Type = type;
            Active = active;
            GroupId = groupId;
            Params = appRemedyParams;
        }

        /// <summary>
        /// A non-empty group id marks the remedy as one of a group, and IsBlocked ignores such
        /// remedies.
        /// </summary>
        public bool IsOneOf()
        {
            return !string.IsNullOrEmpty(GroupId);
        }
    }

    public struct ClientAppRemedyParams
    {
        public string ActionIdentifier { get; }
        public string Message { get; }
        public RemedyProperties Properties { get; }

        public ClientAppRemedyParams(string actionIdentifier, string message, RemedyProperties properties)
        {
            ActionIdentifier = actionIdentifier;
            Message = message;
            Properties = properties;
        }
    }
}
