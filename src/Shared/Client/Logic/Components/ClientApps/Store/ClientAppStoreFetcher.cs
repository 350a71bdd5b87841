/*
 * Looks up one client app by id in a shared ClientAppStore on every call, so the next call sees a
 * later Update. It throws MissingIdException when no source holds that id. StoredClientApp pairs
 * an app with the online flag its source had when stored.
 */
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Types;
using ClientApp = Shared.Client.Logic.Components.ClientApps.Types.ClientApp;

namespace Shared.Client.Logic.Components.ClientApps.Store
{
    public class ClientAppStoreFetcher
    {
        private readonly string _entitlementId;
        private readonly ClientAppStore _clientAppStore;

        public ClientAppStoreFetcher(string entitlementId, ClientAppStore clientAppStore)
        {
            _entitlementId = entitlementId;
            _clientAppStore = clientAppStore;
        }

        public ClientApp GetClientApp()
        {
            if (!_clientAppStore.TryGetStoredApp(_entitlementId, out StoredClientApp storedApp))
            {
                throw new MissingIdException($"Could not retrieve stored client app with entitlement ID '{_entitlementId}'");
            }

            return storedApp.ClientApp;
        }
    }
}

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    public struct StoredClientApp
    {
        /// <summary>
        /// Taken from the source's IsOnline at the time of ClientAppStore.Update.
        /// </summary>
        public bool Connected { get; }
        public ClientApp ClientApp { get; }

        
        public StoredClientApp(bool connected, ClientApp clientApp)
        {
            Connected = connected;
            ClientApp = clientApp;
        }
    }
}
