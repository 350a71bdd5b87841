/*
 * Feeds changed app sources into the shared ClientAppStore and publishes the resulting shortcut
 * list to the action center. SynchronizeAppList first drops store entries for sources not passed
 * in. It then copies in each source whose change flag is set, and finally rebuilds the list.
 * SynchronizeApps only rebuilds. Placeholder shortcuts parsed by StoreInitialList fill in keys the
 * live list lacks.
 */
using Shared.Debug;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Tokens;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ClientApps
{
    public class ClientAppSynchronizer
    {
        public bool InitialListUpdated { get; private set; }

        private readonly IActionCenter _actionCenter;
        private readonly ClientAppStore _clientAppStore;
        private AppShortcutStore _baseShortcutStore;

        public ClientAppSynchronizer(ClientAppStore clientAppStore, IActionCenter actionCenter)
        {
            _clientAppStore = clientAppStore;
            _actionCenter = actionCenter;
            _baseShortcutStore = new AppShortcutStore();
        }

        public void SynchronizeAppList(ICollection<IClientAppSourceProvider> appSourcesEnumerable)
        {
            SynchronizeSources(appSourcesEnumerable);
            SynchronizeApps();
        }

        public void SynchronizeApps()
        {
            // The flag is lowered on every rebuild, so it stays true only from a successful
            // StoreInitialList until the next SynchronizeApps.
            InitialListUpdated = false;
            UpdateAppList();
        }

        private void SynchronizeSources(ICollection<IClientAppSourceProvider> appSources)
        {
            _clientAppStore.RemoveUnusedSources(appSources.Select(provider => provider.Id));
            foreach (var source in appSources)
            {
                // Skips null sources as well as unchanged ones.
                if (source is not { SourceChanged: true })
                {
                    continue;
                }

                var sourceId = source.Id;
                // Consuming lowers the change flag even when the list is null, so that source is
                // skipped until it changes again.
                var clientApps = source.ConsumeClientApps();

                if (clientApps == null)
                {
                    Log.Debug($"{sourceId}".CreateCallerLog("App source is empty."));
                    continue;
                }

                Log.Info($"{sourceId}".CreateCallerLog(
                    $"App source is {(source.IsOnline ? "online" : "offline")} with {clientApps.Count} client {(clientApps.Count > 1 ? "apps" : "app")}."));
                if (Log.IsDebugEnabled)
                {
                    Log.Debug($"{sourceId}".CreateCallerLog($"Client apps: " +
                                                            $"[{string.Join(", ", clientApps.Select(app => $"{{{app.ToString()}}}"))}]."));
                }


                _clientAppStore.Update(source.Id, source.IsOnline, clientApps);
            }
        }

        /// <summary>
        /// On a parse failure, the previous base store and InitialListUpdated stay unchanged.
        /// </summary>
        public void StoreInitialList(IEnumerable<SiteEntitlements> entitlementTokens)
        {
            try
            {
                _baseShortcutStore = ClientAppParser.ParseEntitlementApps(entitlementTokens);
                InitialListUpdated = true;
            }
            catch (Exception e)
            {
                Log.Error("Could not parse apps '" + e.Message + "'");
            }
        }

        private void UpdateAppList()
        {
            var storedApps = _clientAppStore.GetStoredApps();
            
            var appsList = AppShortcut.FromClientApps(storedApps);

            // Merge adds only keys absent from the live list, so for a shared key the live
            // shortcuts win over the placeholders.
            appsList.Merge(_baseShortcutStore);
            _actionCenter.AppShortcutStore = appsList;
        }
    }
}
