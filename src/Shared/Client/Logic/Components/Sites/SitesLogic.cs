/*
 * Keeps one gateway logic per site in step with the site statuses reported by the VPN side, and
 * drives those logics on every call. SynchronizeSites takes a new snapshot only when it changed
 * and rebuilds the gateway logics to match it. It then processes each logic, copies its connection
 * state into the site status provider and the site's client app source, and gives up on a gateway
 * that has not logged in within the timeout, but only when the site has more than one gateway. All
 * dictionaries are keyed by site id. Client app sources outlive gateway logics and are removed
 * only when their site leaves the statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites
{
    public class SitesLogic : IClientAppSourcesProvider, IDisposable
    {
        /// <summary>
        /// Compared with currentTime minus the recorded login start. Example: a start at 100
        /// reaches the limit at 160.
        /// </summary>
        private const int GatewayLoginTimeoutSeconds = 60;

        private readonly IGatewayLogicFactory _gatewayLogicFactory;
        private readonly SiteStatusProvider _siteStatusProvider;
        private readonly Dictionary<string, IGatewayLogic> _gatewayLogics = new();
        /// <summary>
        /// Time each current gateway logic was created; removed once it connects or when the logic
        /// is removed.
        /// </summary>
        private readonly Dictionary<string, Time> _gatewayLoginStarts = new();
        private readonly Dictionary<string, ClientAppSource> _clientAppSources = new();
        private Types.Sites _sites = new();
        /// <summary>
        /// Set when sources are added or removed; AppSourceProvidersChanged reports it and resets
        /// it.
        /// </summary>
        private bool _clientAppSourcesChanged;

        /// <summary>
        /// Working while any gateway logic reports NeedsUpdate; otherwise Idle.
        /// </summary>
        public LogicStatus Status =>
            _gatewayLogics.Values.Any(gatewayLogic => gatewayLogic.NeedsUpdate) ? LogicStatus.Working : LogicStatus.Idle;

        public SitesLogic(IGatewayLogicFactory gatewayLogicFactory, SiteStatusProvider siteStatusProvider)
        {
            _gatewayLogicFactory = gatewayLogicFactory;
            _siteStatusProvider = siteStatusProvider;
        }

        public void Dispose()
        {
            // Iterates over a copy of the keys because RemoveGatewayLogic removes entries from the
            // dictionary.
            _gatewayLogics.Keys.ToList().ForEach(RemoveGatewayLogic);
            _clientAppSources.Clear();
        }

        public void SynchronizeSites(Types.Sites sites, bool hasSitesChanged, Time currentTime)
        {
            if (hasSitesChanged)
            {
                _sites = sites;
                SynchronizeGatewayLogics(currentTime);
            }

            // Copied to a list because a timed-out gateway is removed from the dictionary inside
            // this loop.
            foreach (var (siteId, gatewayLogic) in _gatewayLogics.ToList())
            {
                gatewayLogic.Process(currentTime);
                _siteStatusProvider.SetLoggedInToGateway(gatewayLogic.GatewayName, gatewayLogic.IsConnected);
                // Every gateway logic has a source: one is created before the logic, and sources
                // are dropped only for sites whose logics are removed in the same pass.
                _clientAppSources[siteId].IsOnline = gatewayLogic.IsConnected;

                if (gatewayLogic.IsConnected)
                {
                    // Once the start entry is removed, the timeout no longer applies to this logic
                    // even if it later loses its connection.
                    _gatewayLoginStarts.Remove(siteId);
                }
                else if (_gatewayLoginStarts.TryGetValue(siteId, out var loginStart)
                         && currentTime - loginStart >= GatewayLoginTimeoutSeconds
                         && _gatewayLogicFactory.GetNumberOfGateways(siteId) > 1)
                {
                    Log.Warn($"Could not log in to gateway '{gatewayLogic.GatewayName}' of site '{siteId}'. Asking the VPN driver for another gateway.");
                    // Queues a disconnect request that the VPN side drains through
                    // PopDisconnectedSites. A new logic for this site is created only when the
                    // next changed snapshot arrives.
                    _siteStatusProvider.DisconnectGateway(siteId, gatewayLogic.GatewayName);
                    RemoveGatewayLogic(siteId);
                }
            }
        }

        public SessionLogic.ConnectedSitesStatus GetConnectedSites()
        {
            // With no site config the count is 0, so 0 connected counts as All. Example: with 3
            // sites, 3 connected gives All, 1 gives Partially and 0 gives None.
            var siteCount = _siteStatusProvider.SiteConfig?.Sites.Count ?? 0;
            var connectedCount = _gatewayLogics.Values.Count(gatewayLogic => gatewayLogic.IsConnected);

            if (connectedCount >= siteCount)
            {
                return SessionLogic.ConnectedSitesStatus.All;
            }

            return connectedCount == 0 ? SessionLogic.ConnectedSitesStatus.None : SessionLogic.ConnectedSitesStatus.Partially;
        }

        public List<Vpn.Site> GetSites()
        {
            // Site names serve as the keys into both statuses and gateway logics. A site is
            // Unreachable only when it is Disconnected and its error code is not None.
            return (_siteStatusProvider.SiteConfig?.Sites ?? new List<Types.Site>()).Select(site =>
            {
                _sites.Statuses.TryGetValue(site.Name, out var status);
                _gatewayLogics.TryGetValue(site.Name, out var gatewayLogic);
                return new Vpn.Site
                {
                    Name = site.Name,
                    Gateway = status?.GatewayId,
                    Connected = gatewayLogic?.IsConnected ?? false,
                    Unreachable = status is { SiteState: SiteState.Disconnected } && status.VpnErrorCode != VpnErrorCode.None
                };
            }).ToList();
        }

        public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
        {
            // Only sites listed as fallback that currently have a gateway logic are notified.
            foreach (var siteId in fallbackSites)
            {
                if (_gatewayLogics.TryGetValue(siteId, out var gatewayLogic))
                {
                    gatewayLogic.NotifySitesUnreachableUpdated(unreachableSites);
                }
            }
        }

        public bool AppSourceProvidersChanged(out IEnumerable<IClientAppSourceProvider> sources)
        {
            // Returns a snapshot of the sources. Only this class's own flag is reset here; each
            // source's SourceChanged is left as it is.
            sources = _clientAppSources.Values.ToList();
            var changed = _clientAppSourcesChanged || _clientAppSources.Values.Any(source => source.SourceChanged);
            _clientAppSourcesChanged = false;
            return changed;
        }

        private void SynchronizeGatewayLogics(Time currentTime)
        {
            // A logic is dropped when its site is missing from the statuses, is disconnected, or
            // now reports a different gateway. A copy is iterated because entries are removed
            // during the loop.
            foreach (var (siteId, gatewayLogic) in _gatewayLogics.ToList())
            {
                if (!_sites.Statuses.TryGetValue(siteId, out var status)
                    || status.SiteState == SiteState.Disconnected
                    || status.GatewayId != gatewayLogic.GatewayName)
                {
                    RemoveGatewayLogic(siteId);
                }
            }

            // Sources for sites missing from the new snapshot are removed, which is reported as a
            // change.
            foreach (var siteId in _clientAppSources.Keys.Where(siteId => !_sites.Statuses.ContainsKey(siteId)).ToList())
            {
                _clientAppSources.Remove(siteId);
                _clientAppSourcesChanged = true;
            }

            foreach (var (siteId, status) in _sites.Statuses)
            {
                // Disconnected sites, sites without a gateway, and sites that already have a logic
                // are skipped.
                if (status.SiteState == SiteState.Disconnected || status.GatewayId == null || _gatewayLogics.ContainsKey(siteId))
                {
                    continue;
                }

                // An existing source is reused so that a site switching gateways keeps the same
                // source object.
                if (!_clientAppSources.TryGetValue(siteId, out var clientAppSource))
                {
                    clientAppSource = new ClientAppSource(siteId);
                    _clientAppSources[siteId] = clientAppSource;
                    _clientAppSourcesChanged = true;
                }

                // The third argument combines the ids, for example site "s" with gateway "g" gives
                // "s/g".
                var gatewayLogic = _gatewayLogicFactory.CreateGatewayLogic(siteId, status.GatewayId, $"{siteId}/{status.GatewayId}", clientAppSource);
                // A null logic leaves the source in place, records no login start, and is tried
                // again on the next changed snapshot.
                if (gatewayLogic == null)
                {
                    Log.Warn($"Gateway '{status.GatewayId}' of site '{siteId}' is not in the entitlement tokens.");
                    continue;
                }

                _gatewayLogics[siteId] = gatewayLogic;
                _gatewayLoginStarts[siteId] = currentTime;
            }
        }

        private void RemoveGatewayLogic(string siteId)
        {
            // Uses the indexer, so the site id must have a logic; every caller passes a key taken
            // from the dictionary. The logic is disposed only after all shared state has been
            // cleared.
            var gatewayLogic = _gatewayLogics[siteId];
            _gatewayLogics.Remove(siteId);
            _gatewayLoginStarts.Remove(siteId);
            _siteStatusProvider.SetLoggedInToGateway(gatewayLogic.GatewayName, false);
            if (_clientAppSources.TryGetValue(siteId, out var clientAppSource))
            {
                clientAppSource.IsOnline = false;
            }

            gatewayLogic.Dispose();
        }
    }
}
