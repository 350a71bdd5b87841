/*
 * Turns server contracts into client app models. ParseSiteApps builds one ClientApp for each app
 * data entry of each entitled app. ParseEntitlementApps builds unavailable placeholder shortcuts
 * per site from entitlement tokens. Both derive ids the same way: the entitlement id or name,
 * joined to the entry name by a hyphen. A URI that fails validation raises InvalidDataException,
 * which ParseSiteApps catches per app.
 */
using System.Text.RegularExpressions;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Remedies;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps
{
    public static class ClientAppParser
    {
        /// <summary>
        /// Apps built from one contract share its status and the same remedies list instance, and
        /// differ only in id, name and data. When ids collide, the first app added is kept, because
        /// GroupBy orders groups by first appearance.
        /// </summary>
        public static List<ClientApp> ParseSiteApps(string siteName, string siteShortName, AppsContract appsContract)
        {
            var siteApps = new List<ClientApp>();
            foreach (var (entitlementId, contract) in appsContract.Apps)
            {
                // Only InvalidDataException from URI validation is caught. A failing entry ends
                // work on this contract, but apps already added from its earlier entries stay in
                // the list.
                try
                {
                    // Status names match case-insensitively. An unrecognised status is logged and
                    // treated as Available rather than dropping the app.
                    if (!Enum.TryParse(contract.Status, true, out ClientAppStatus status))
                    {
                        Log.Warn($"Could not parse incoming app status '{contract.Status}'");
                        status = ClientAppStatus.Available;
                    }

                    // A missing remedies array becomes an empty list, so IsBlocked can enumerate
                    // Remedies without a null check.
                    var remedies = contract.Remedies?.Select(ParseAppRemedyContract).ToList() ??
                                   new List<ClientAppRemedy>();

                    var appDataContracts = new List<AppDataContract>();
                    var contractAppDatas = contract.AppDatas;
                    // A non-empty AppDatas list takes precedence, and then AppData is ignored.
                    if (contractAppDatas != null && contractAppDatas.Count > 0)
                    {
                        appDataContracts = contract.AppDatas;
                    }
                    else
                    {
                        appDataContracts.Add(contract.AppData);
                    }

                    // Example: entitlement 'e1' with entries 'Mail' and 'Calendar' gives ids
                    // 'e1-Mail' and 'e1-Calendar', each shown under its entry name. An unnamed
                    // entry gives id 'e1', shown with the contract's DisplayName.
                    appDataContracts.ForEach(appDataContract =>
                    {
                        var clientAppId = ParseAppId(appDataContract.Name, entitlementId);
                        var clientAppName = ParseAppName(appDataContract.Name, contract.DisplayName);

                        siteApps.Add(new ClientApp(clientAppId, entitlementId, siteName, siteShortName,
                            clientAppName, status, ParseAppDataContract(appDataContract), remedies));
                    });

                    // Filter out apps with the same ID, using LINQ
                    siteApps = siteApps.GroupBy(app => app.Id)
                        .Select(group => group.First())
                        .ToList();
                }
                catch (InvalidDataException e)
                {
                    Log.Warn($"Skipping App '{contract.DisplayName}': '{e.Message}'");
                }
            }

            // Return a new list without duplicates
            return new List<ClientApp>(siteApps);
        }

        /// <summary>
        /// Each site's list gathers the shortcuts of all its entitlements, using the entitlement
        /// name in the id, and each shortcut starts unavailable with no remedies. A later site with
        /// a repeated name replaces the earlier one. Exceptions are not caught here.
        /// </summary>
        public static AppShortcutStore ParseEntitlementApps(IEnumerable<SiteEntitlements> siteEntitlements)
        {
            var siteShortcuts = new AppShortcutStore();
            foreach (var siteEntitlement in siteEntitlements)
            {
                var shortcutsForSite = new List<AppShortcut>();
                foreach (var entitlement in siteEntitlement.Entitlements)
                {
                    var entitlementAppShortcuts = entitlement.AppShortcuts;
                    entitlementAppShortcuts.ForEach(shortcut =>
                    {
                        shortcutsForSite.Add(new AppShortcut
                        {
                            Id = ParseAppId(shortcut.Name, entitlement.Name),
                            SiteName = siteEntitlement.Name,
                            SiteShortName = siteEntitlement.ShortName,
                            EntitlementName = entitlement.Name,
                            Name = shortcut.Name,
                            Description = shortcut.Description,
                            IconColor = shortcut.ColorCode,
                            Uri = shortcut.Url,
                            IsAvailable = false,
                            Remedies = new List<ClientAppRemedy>()
                        });
                    });
                }

                siteShortcuts.Add(siteEntitlement.Name, shortcutsForSite);
            }

            return siteShortcuts;
        }

        /// <summary>
        /// Example: ('Mail', 'e1') gives 'e1-Mail', and ('', 'e1') gives 'e1'. With a null
        /// entitlement id, 'Mail' gives '-Mail' and an empty name gives ''.
        /// </summary>
        private static string ParseAppId(string shortcutName, string entitlementId)
        {
            return !string.IsNullOrEmpty(shortcutName) ? entitlementId + "-" + shortcutName : entitlementId ?? "";
        }

        private static string ParseAppName(string shortcutName, string displayName)
        {
            return string.IsNullOrEmpty(shortcutName) ? displayName : shortcutName;
        }

        private static ClientAppData ParseAppDataContract(AppDataContract contract)
        {
            if (contract.Url is null ||
                !Regex.IsMatch(contract.Url, @"^[a-zA-Z][a-zA-Z0-9.+\-]*:[^ ""]*"))
            {
                throw new InvalidDataException($"Failed to validate the incoming URI '{contract.Url}'");
            }

            return new ClientAppData(contract.Description, contract.Url, contract.ColorCode);
        }

        private static ClientAppRemedy ParseAppRemedyContract(AppRemedyContract contract)
        {
            return new ClientAppRemedy(contract.Method, contract.Active, contract.GroupId,
                ParseRemedyParamsContract(contract.Params));
        }

        /// <summary>
        /// The third RemedyProperties argument is always null here.
        /// </summary>
        private static ClientAppRemedyParams ParseRemedyParamsContract(AppRemedyParamsContract contract)
        {
            RemedyProperties remedyProps = new RemedyProperties(contract.ClaimsSuffix, contract.ProviderId, null);
            return new ClientAppRemedyParams(contract.ActionIdentifier, contract.Message, remedyProps);
        }
    }
}
