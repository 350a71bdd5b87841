/*
 * Builds the data contract for the connection-state views from a model. It sorts the sites,
 * narrows user actions to the prioritized ones when any exist, and deduplicates app shortcuts by
 * Id. GetContract drives the flow and calls GetUserActionContracts, which maps each action through
 * CreateContract. CreateContract clears the action's fullscreen flag as a side effect, so only the
 * first contract built after the flag is raised carries Show as true. The setup instance given to
 * the constructor is used only for the setup part of the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data;

public class ConnectedView
{
    private readonly Logic.Components.Setup.Setup _setup;

    public ConnectedView(Logic.Components.Setup.Setup setup)
    {
        _setup = setup;
    }

    private UserActionDataContract CreateContract(IUserAction action)
    {
        var contract = new UserActionDataContract
        {
            Type = action.Type,
            Message = action.Message,
            Source = action.Source,
            ErrorMessage = action.ErrorMessage?.Message,
            Id = action.Id,
            Processing = action.Processing,
            Dismissable = action.Dismissable,
            Success = action.ShowSuccessfulCheck,
            Initializing = action.Initializing,
            Show = action.ShowFullscreen,
            NotSupported = action.NotSupported,
            GroupIds = action.GroupIds
        };

        // Reset the fullscreen flag once it has been passed on, so it is only shown once.
        action.ShowFullscreen = false;

        // Each type check copies a provider name; if an action matched more than one, the later
        // assignment wins.
        if (action is RenewSamlTokenAction saml) contract.ProviderName = saml.Name;
        if (action is RenewOidcTokenAction oidc) contract.ProviderName = oidc.Name;
        if (action is EnterPasswordExternalAction password) contract.ProviderName = password.Name;

        if (action is OtpAction otp)
        {
            // Enrollment details are copied only for OTP actions that are neither FIDO2 nor push;
            // for those two kinds the fields stay unset. An empty or null input type defaults to
            // "Masked".
            if (!otp.IsFido2 && !otp.IsPush)
            {
                contract.Barcode = otp.Barcode;
                contract.Secret = otp.Secret;
                contract.OtpUrl = otp.OtpUrl;
                contract.InputType = string.IsNullOrEmpty(otp.InputType) ? "Masked" : otp.InputType;
            }
        }

        if (action is NewClientUpdateAction update)
        {
            contract.IsDownloading = update.IsDownloading;
            contract.IsInformed = update.IsInformed;
            contract.UpdateLink = update.UpdateLink;
            contract.IsUpgradableGnomeSoftware = update.IsUpgradableGnomeSoftware;
        }

        if (action is PasswordExpirationAction expiration)
        {
            // RoundtripKind keeps a trailing Z or offset in the parsed kind, so ToUniversalTime
            // converts from the right zone.
            if (DateTime.TryParse(expiration.ExpirationTimestamp, null, DateTimeStyles.RoundtripKind, out var expirationDate))
            {
                // Partial days round up: a deadline 2.3 days away gives 3. A past deadline gives
                // zero or a negative value, and Math.Max turns that into "0".
                var expirationDays = Math.Ceiling((expirationDate.ToUniversalTime() - DateTime.UtcNow).TotalDays);
                contract.ExpirationDays = Math.Max(expirationDays, 0).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // On a parse failure ExpirationDays stays unset, and the contract is still
                // returned.
                Log.Error("Could not parse datetime: " + expiration.ExpirationTimestamp);
            }
        }

        return contract;
    }

    private List<UserActionDataContract> GetUserActionContracts(IReadOnlyCollection<IUserAction> userActions)
    {
        // Only include the prioritized user actions to be displayed.
        var contracts = userActions.Where(a => a.Prioritized).Select(CreateContract).ToList();

        // If there are none in the priority list - send them all.
        return contracts.Count > 0 ? contracts : userActions.Select(CreateContract).ToList();
    }

    public ConnectedDataContract GetContract(ModelData model)
    {
        // OrderBy on a bool puts false first, so disconnected sites come before connected ones,
        // each group sorted by name ignoring case.
        var sites = model.Sites.Select(
                site => new SitesDataContract
                {
                    Name = site.Name,
                    Connected = site.Connected,
                    ShortName = site.ShortName,
                    Description = site.Description,
                    Gateway = site.Gateway,
                    EntitlementCount = site.EntitlementCount
                }
            )
            .OrderBy(x => x.Connected)
            .ThenBy(x => x.Name, StringComparer.InvariantCultureIgnoreCase)
            .ToList();

        // Flattens the entitlements of every site, keeping only those that name a primary site,
        // for the primary-site lookup below.
        var fallbackEntitlements = model.SiteEntitlements
            .SelectMany(x => x.Entitlements)
            .Where(x => !string.IsNullOrEmpty(x.PrimarySite))
            .ToList();

        var userActions = GetUserActionContracts(model.UserActions);

        // If AppShortcuts is null, the null-conditional skips the whole chain, and AppShortcuts in
        // the result is null rather than empty.
        var appShortcuts = model.AppShortcuts?.Select(shortcut =>
            {
                var appShortcutContract = new AppShortcutContract
                {
                    Id = shortcut.Id,
                    Name = shortcut.Name,
                    Description = shortcut.Description,
                    BlockedDescription = shortcut.BlockedDescription,
                    SiteName = shortcut.SiteName,
                    SiteShortName = shortcut.SiteShortName,
                    EntitlementName = shortcut.EntitlementName,
                    Uri = shortcut.Uri,
                    ColorCode = shortcut.IconColor,
                    IsAvailable = shortcut.IsAvailable,
                    IsConnecting = !shortcut.IsConnected
                };
                // Set only when an entitlement with the same name has a primary site that differs
                // from this shortcut's site. For a shortcut on site B whose entitlement is primary
                // on site A, this gives A; when the shortcut is already on A, it stays null.
                appShortcutContract.PrimarySiteName = fallbackEntitlements.FirstOrDefault(entitlement => entitlement.Name == shortcut.EntitlementName && entitlement.PrimarySite != shortcut.SiteName)?.PrimarySite;
                appShortcutContract.Remedies = shortcut.Remedies?.Select(remedy => new AppShortcutRemedyContract
                {
                    Name = remedy.Params.Properties.DisplayName,
                    Type = remedy.Type,
                    Active = remedy.Active,
                    GroupId = remedy.GroupId
                }).ToList();

                return appShortcutContract;
            })
            .GroupBy(x => x.Id)
            .Select(RemoveDuplicates)
            .ToList();

        return new ConnectedDataContract
        {
            Sites = sites,
            UserActions = userActions,
            AppShortcuts = appShortcuts,
            Setup = EmpowerOutgoingContractLogic.CreateSetupContract(_setup, model)
        };
    }

    /// <summary>
    /// Picks one shortcut per Id: a lone entry; else the only non-connecting one; else the only one
    /// without a primary site name; else the first. For two entries that are both non-connecting
    /// and both have a primary site, every check fails, so the first one is kept.
    /// </summary>
    private static AppShortcutContract RemoveDuplicates(IGrouping<string, AppShortcutContract> appShortcuts)
    {
        // prefer the single one that is not connecting
        return GetIfSingle(appShortcuts.Select(x => x))
               ?? GetIfSingle(appShortcuts.Where(x => !x.IsConnecting))
               ?? GetIfSingle(appShortcuts.Where(x => x.PrimarySiteName == null))
               ?? appShortcuts.First();
    }

    private static AppShortcutContract GetIfSingle(IEnumerable<AppShortcutContract> appShortcuts)
    {
        var appShortcutList = appShortcuts.ToList();
        // Returns null for an empty or a multi-item sequence, so the ?? chain above moves on to
        // the next rule.
        return appShortcutList.Count == 1 ? appShortcutList.First() : null;
    }
}
