/*
 * Keeps each source's client apps under the source id, pairing each app with whether its source
 * was online when stored. Update replaces a source's whole entry. RemoveUnusedSources drops
 * sources no longer listed. TryGetStoredApp searches all sources for an app id. Every method takes
 * the same lock, but GetStoredApps returns the live dictionary, which callers then read outside
 * it.
 */
using System.Collections.Concurrent;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store
{
    public class ClientAppStore
    {
        private readonly ConcurrentDictionary<string, IEnumerable<StoredClientApp>> _storedSourceClientApps;
        private readonly object _storeLock = new object();

        public ClientAppStore()
        {
            _storedSourceClientApps = new ConcurrentDictionary<string, IEnumerable<StoredClientApp>>();
        }

        public ConcurrentDictionary<string, IEnumerable<StoredClientApp>> GetStoredApps()
        {
            lock (_storeLock)
            {
                return _storedSourceClientApps;
            }
        }

        public bool TryGetStoredApp(string entitlementId, out StoredClientApp foundStoredClientApp)
        {
            lock (_storeLock)
            {
                // Returns the first app whose ClientApp.Id equals the argument. If two sources
                // hold the same id, the match depends on the dictionary's unspecified enumeration
                // order.
                foreach (var (_, storedClientApps) in _storedSourceClientApps)
                {
                    foreach (var storedApp in storedClientApps)
                    {
                        if (storedApp.ClientApp.Id != entitlementId)
                        {
                            continue;
                        }

                        foundStoredClientApp = storedApp;
                        return true;
                    }
                }

                foundStoredClientApp = default;
                return false;
            }
        }

        public bool StoredAppExists(string entitlementId)
        {
            return TryGetStoredApp(entitlementId, out _);
        }

        public void Update(string storeId, bool sourceConnected, IEnumerable<ClientApp> clientAppsEnumerable)
        {
            lock (_storeLock)
            {
                // ToList copies the incoming apps, so clearing the source's list later does not
                // empty the store. The Select below stays deferred, wrapping that copy anew on
                // each enumeration.
                var clientApps = clientAppsEnumerable.ToList();
                var entitlements = clientApps
                    .Select(app => new StoredClientApp(
                        sourceConnected,
                        app
                    ));
                if (_storedSourceClientApps.ContainsKey(storeId))
                {
                    _storedSourceClientApps.TryRemove(storeId, out _);
                }

                _storedSourceClientApps.TryAdd(storeId, entitlements);
            }
        }

        /// <summary>
        /// An empty id list removes every source.
        /// </summary>
        public void RemoveUnusedSources(IEnumerable<string> existingIdsEnumerable)
        {
            lock (_storeLock)
            {
                var existingIds = existingIdsEnumerable.ToList();
                var removedIds = new List<string>();
                foreach (var (key, _) in _storedSourceClientApps)
                {
                    if (existingIds.Contains(key))
                    {
                        continue;
                    }

                    removedIds.Add(key);
                }

                foreach (var removedId in removedIds)
                {
                    _storedSourceClientApps.TryRemove(removedId, out _);
                }
            }
        }
    }
}
