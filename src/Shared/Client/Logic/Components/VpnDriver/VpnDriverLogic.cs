/*
 * Drives the VPN driver from a periodic Process loop. Each time the retry timer expires, a pass:
 * connects when the site provider's prerequisites allow; pushes the current log level;
 * synchronizes the site config, or closes the driver once the prerequisites are lost; applies site
 * statuses queued by driver callbacks; and reports disconnected gateways. Driver events arrive on
 * other threads, so a site snapshot is stored in _updatedSites under a lock on _siteStatusProvider
 * and applied only on the next pass. Callbacks are ignored while the provider is suspended. Status
 * becomes Working on each pass and on config updates, and Idle after a successful pass while the
 * driver is in sync.
 */
using System;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    using Gateway.Types;

    public class VpnDriverLogic
    {
        public delegate void VpnDriverSettingsChangedDelegate(bool connected, string ipV4, string ipV6);

        public event VpnDriverSettingsChangedDelegate OnVpnStatusUpdated;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;
        /// <summary>
        /// Working means more passes are wanted; set to Idle only in Process.
        /// </summary>
        public LogicStatus Status { get; private set; }

        private bool _connected;
        private string _ipV4;
        private string _ipV6;
        private readonly IVpnDriver _vpnDriver;
        private readonly RetryTimer _vpnDriverReconnectRetryTimer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly string _debugName;
        /// <summary>
        /// Set after each connect and on every log level change. It is cleared only once
        /// SetLogLevel returns, so a failed attempt is retried on a later pass.
        /// </summary>
        private bool _trySetLogLevel;
        /// <summary>
        /// True once prerequisites have been fulfilled, so the driver is closed only once each time
        /// they are lost.
        /// </summary>
        private bool _canUnDeploy;

        /// <summary>
        /// Latest site snapshot from the driver, waiting for the next pass; a newer snapshot
        /// replaces an unapplied one.
        /// </summary>
        private Sites.Types.Sites _updatedSites;

        public VpnDriverLogic(IVpnDriver vpnDriver, RetryTimer reconnectRetryTimer,
            ISiteStatusProvider siteStatusProvider, ICertificateProvider certificateProvider)
        {
            Status = LogicStatus.Working;
            _debugName = vpnDriver.DriverName;
            _vpnDriver = vpnDriver;
            _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
            _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;

            _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
            _vpnDriver.OnError += HandleError;
            _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged += HandleLogLevelChanged;
        }

        public void Dispose()
        {
            _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
            _vpnDriver.OnError -= HandleError;
            _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged -= HandleLogLevelChanged;
            Log.Info(_debugName.CreateCallerLog("Closing connection."));
            _vpnDriver.Close();
        }

        /// <summary>
        /// The timer is restarted before the work, so a failed pass waits a full period before
        /// retrying. IO and RPC errors are logged and swallowed, leaving the next timeout to retry.
        /// FormatException and NotImplementedException propagate as
        /// ApiVersionIncompatibleException.
        /// </summary>
        public void Process(Time currentTime)
        {
            Status = LogicStatus.Working;
            if (!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime)) return;

            try
            {
                _vpnDriverReconnectRetryTimer.RestartTimer(currentTime);
                if (ProcessInternal())
                {
                    _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
                    if (!_vpnDriver.OutOfSync)
                    {
                        Status = LogicStatus.Idle;
                    }
                }
            }
            catch (System.IO.IOException ioException)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{ioException.Message}'."));
            }
            catch (RpcException e)
            {
                Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{e.RpcError}'."));
            }
            catch (FormatException formatException)
            {
                throw new ApiVersionIncompatibleException(formatException.Message, formatException);
            }
            catch (NotImplementedException notImplementedException)
            {
                throw new ApiVersionIncompatibleException(notImplementedException.Message, notImplementedException);
            }
        }

        public void LogExtraInfo()
        {
            _vpnDriver.LogExtraInfo();
        }

        /// <summary>
        /// Every path through here returns true; failure is signalled only by exceptions, which
        /// Process handles.
        /// </summary>
        private bool ProcessInternal()
        {
            if (_vpnDriver.Connected == false)
            {
                // Not connected and not allowed to connect yet, so the pass ends here and still
                // counts as a success.
                if (_siteStatusProvider.ArePrerequisitesFulfilled() == false)
                {
                    return true;
                }

                Log.Info(_debugName.CreateCallerLog("Connecting."));
                _vpnDriver.Connect();
                _trySetLogLevel = true;
            }

            if (_trySetLogLevel)
            {
                Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));
                _vpnDriver.SetLogLevel(Log.Level);
                _trySetLogLevel = false;
            }

            // Example: prerequisites are lost while connected. The first pass closes the driver
            // and clears _canUnDeploy, and later passes do nothing here. Once prerequisites
            // return, the flag is set again, and the next pass, seeing Connected false,
            // reconnects.
            if (_siteStatusProvider.ArePrerequisitesFulfilled() == false)
            {
                if (_canUnDeploy)
                {
                    Log.Info(_debugName.CreateCallerLog(
                        "Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                    _vpnDriver.Close();
                    _canUnDeploy = false;
                }
            }
            else
            {
                _canUnDeploy = true;
                if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
                {
                    _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
                }
            }

            // Shares this lock with the callbacks, so a snapshot is taken and cleared without
            // racing a new one or a disconnect.
            lock (_siteStatusProvider)
            {
                if (_updatedSites != null)
                {
                    Log.Debug(_debugName.CreateCallerLog("Applying site updates from the driver."));
                    _siteStatusProvider.Sites = _updatedSites;
                    _updatedSites = null;
                }
            }

            // Gateways popped here are sent to the driver within this pass.
            var disconnectedGateways = _siteStatusProvider.PopDisconnectedSites();
            if (disconnectedGateways.Count > 0)
            {
                _vpnDriver.GatewayDisconnected(disconnectedGateways);
            }

            return true;
        }

        private void HandleError(VpnErrorCode code, string message)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver error because this session is suspended");
                return;
            }

            Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));
            
            // A rejected client certificate forces a VPN certificate renewal, unless a NextCaCert
            // update is already pending; that pending value is left in place.
            if (code.IsBadClientCertificate() &&
                _certificateProvider.CertificationForceUpdate !=
                CertificationForceUpdate.NextCaCert
               )
            {
                Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }
        }

        private void HandleNetworkIdleStatus(UInt32 secondsIdle)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring idle timeout update because this session is suspended");
                return;
            }

            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site update because this session is suspended");
                return;
            }

            // _connected is updated in VpnDriverOnConnectionChanged; while it is false, status
            // snapshots are dropped.
            if (!_connected)
            {
                Log.Debug("Ignoring site update because driver disconnect is ongoing");
                return;
            }

            var statuses = string.Join(";", sites.Statuses);
            Log.Debug(_debugName.CreateCallerLog($"Statuses: '{statuses}'"));
            lock (_siteStatusProvider)
            {
                // Only the newest snapshot is kept; an unapplied older one is logged and replaced.
                if (_updatedSites != null)
                {
                    Log.Debug("Got new sites updated. Ignoring queued.");
                }

                _updatedSites = sites;
            }

            _ipV4 = ip4;
            _ipV6 = ip6;
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site config update because this session is suspended");
                return;
            }

            Status = LogicStatus.Working;
        }

        private void VpnDriverOnConnectionChanged(bool connected)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver connection update because this session is suspended");
                return;
            }

            // On disconnect, the queued snapshot is discarded and all sites are marked
            // disconnected under the same lock. This stops the next pass from applying a stale
            // snapshot on top.
            if (connected == false)
            {
                lock (_siteStatusProvider)
                {
                    _updatedSites = null;
                    _siteStatusProvider.SetAllSitesDisconnected();
                }
            }

            _connected = connected;

            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        /// <summary>
        /// Only sets a flag; the level is sent on the next pass that runs ProcessInternal.
        /// </summary>
        private void HandleLogLevelChanged(LogLevel logLevel)
        {
            _trySetLogLevel = true;
        }
    }
}
