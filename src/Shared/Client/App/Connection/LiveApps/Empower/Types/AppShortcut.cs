/*
 * Converts stored client apps into flat AppShortcut values, grouped under the same keys as the
 * source dictionary. FromClientApps walks each key and converts that key's apps into a list, which
 * is added to a new AppShortcutStore.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types;

/// <summary>
/// A struct, so assigning it copies all fields; the array and list fields still refer to the same
/// objects.
/// </summary>
public struct AppShortcut
{
    public string Id;
    public string Name;
    public string EntitlementName;
    public string SiteName;
    public string SiteShortName;
    public string Description;
    public string[] BlockedDescription;
    public string Uri;
    public int IconColor;
    public bool IsAvailable;
    public bool IsConnected;
    public List<ClientAppRemedy> Remedies;

    public static AppShortcutStore FromClientApps(System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Generic.IEnumerable<StoredClientApp>> sourceClientAppsEnumerable) {
        var clientAppStore = new AppShortcutStore();

        // Enumerating a ConcurrentDictionary does not lock it, so entries added or removed
        // meanwhile may or may not appear in the result.
        foreach (var clientApps in sourceClientAppsEnumerable)
        {
            clientAppStore.Add(clientApps.Key, FromClientApp(clientApps.Value));
        }

        return clientAppStore;
    }

    /// <summary>
    /// Description, Uri and Color come from ClientApp.Data, while the other fields come from
    /// ClientApp directly. IsAvailable is the negation of IsBlocked(), and IsConnected comes from
    /// the stored entry, not from the app.
    /// </summary>
    private static List<AppShortcut> FromClientApp(IEnumerable<StoredClientApp> storedClientApp) =>
        storedClientApp
            .Select(app => new AppShortcut
            {
                Id = app.ClientApp.Id,
                Name = app.ClientApp.DisplayName,
                EntitlementName = app.ClientApp.EntitlementName,
                Description = app.ClientApp.Data.Description,
                BlockedDescription = app.ClientApp.BlockedDescription,
                SiteName = app.ClientApp.SiteName,
                SiteShortName = app.ClientApp.SiteShortName,
                Uri = app.ClientApp.Data.Uri,
                IconColor = app.ClientApp.Data.Color,
                IsAvailable = !app.ClientApp.IsBlocked(),
                IsConnected = app.Connected,
                Remedies = app.ClientApp.Remedies
            })
            .ToList();
}
