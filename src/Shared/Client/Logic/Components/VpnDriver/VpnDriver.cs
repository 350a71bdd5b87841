/*
 * Wraps a VpnDriverCommunication channel as an IVpnDriver. Public methods pass commands down to
 * the channel: connect, close, deploy or undeploy, disconnect, control messages and log settings.
 * The channel's events are relayed back up through this class's own events. It records the
 * SiteConfig last sent, so repeated SynchronizeSiteConfig calls with the same object do nothing.
 * That record is cleared on channel disconnect, resume from pause, UnDeploy or an RpcException,
 * which makes the next sync deploy again. Connected follows both local calls and the channel's
 * status reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Communication.Rpc;
using Shared.Extensions;
using Shared.Service.Interfaces;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriver : IVpnDriver
    {
        /// <summary>
        /// True while SynchronizeSiteConfig is deploying or undeploying; it stays true if that call
        /// ends with an RpcException, because the throw skips the reset at the end.
        /// </summary>
        public bool OutOfSync { get; private set; }

        public bool Connected
        {
            get => _connected;
            // Raises OnConnectionChanged on every assignment, even when the value does not change,
            // so UnDeploy on an already disconnected driver still notifies listeners with false.
            private set
            {
                _connected = value;
                OnConnectionChanged?.Invoke(_connected);
            }
        }

        public string DriverName => "VPN Driver";

        private bool _connected;

        public event ErrorDelegate OnError;
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        public event ConnectionChangedDelegate OnConnectionChanged;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

        private readonly string _debugName;
        private readonly VpnDriverCommunication _communication;
        private readonly IPlatformTools _platformTools;
        /// <summary>
        /// Last config handed to SynchronizeSiteConfig; null means the next sync sends something
        /// even when given the same object again.
        /// </summary>
        private SiteConfig _synchronizedSiteConfig;

        /// <summary>
        /// Handlers are attached here, before any Connect call, so status and site reports from the
        /// channel are relayed from the start.
        /// </summary>
        public VpnDriver(ITextCommunicationFactory communicationFactory, IPlatformTools platformTools)
        {
            _debugName = DriverName;
            _communication = new VpnDriverCommunication(communicationFactory);
            _platformTools = platformTools;

            _communication.OnError += NotifyOnCommunicationError();
            _communication.OnStatusChanged += OnCommunicationStatusChanged;
            _communication.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
            _communication.OnSendToMessageReceived += NotifyOnControlChannelMessageReceived;
            _communication.OnSendToErrorReceived += NotifyOnControlChannelErrorReceived;
            _communication.OnPauseOrResumeReceived += OnPauseOrResumeReceived;
            _communication.OnNetworkIdleStatusReceived += NotifyOnNetworkIdleStatusReceived;
        }

        /// <summary>
        /// Close runs first, so if the driver was connected, listeners still get the final
        /// Connected=false notification before the handlers are detached from the channel.
        /// </summary>
        public void Dispose()
        {
            Close();
            _communication.OnError -= NotifyOnCommunicationError();
            _communication.OnStatusChanged -= OnCommunicationStatusChanged;
            _communication.OnSiteStatusChanged -= NotifyOnSiteStatusChanged;
            _communication.OnSendToMessageReceived -= NotifyOnControlChannelMessageReceived;
            _communication.OnSendToErrorReceived -= NotifyOnControlChannelErrorReceived;
            _communication.OnPauseOrResumeReceived -= OnPauseOrResumeReceived;
            _communication.OnNetworkIdleStatusReceived -= NotifyOnNetworkIdleStatusReceived;
        }

        /// <summary>
        /// Does nothing when already disconnected, so calling it twice closes the channel only
        /// once.
        /// </summary>
        public void Close()
        {
            if (Connected)
            {
                _communication.Close();
                Connected = false;
            }
        }

        /// <summary>
        /// Asks the channel to undeploy only when a config was recorded, but always clears the
        /// record and sets Connected to false.
        /// </summary>
        public void UnDeploy()
        {
            if (_synchronizedSiteConfig != null)
            {
                _communication.UnDeploy();
            }
            _synchronizedSiteConfig = null;
            Connected = false;
        }

        /// <summary>
        /// Connected is set only after the channel's Connect returns, so an exception from Connect
        /// leaves the flag unchanged.
        /// </summary>
        public void Connect()
        {
            _communication.Connect();
            Connected = true;
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            _communication.SetLogLevel(logLevel);
        }

        public void LogExtraInfo()
        {
            _communication.LogExtraInfo();
        }

        /// <summary>
        /// Deploys the config when it lists sites and undeploys when it lists none; the config is
        /// compared with == against the recorded one, so a second call with the same instance sends
        /// nothing.
        /// </summary>
        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            if (_synchronizedSiteConfig == siteConfig)
            {
                return; // Already synchronized
            }
            // Recorded before sending, so a config whose deploy is cancelled stays recorded and a
            // repeat call with that instance returns early.
            _synchronizedSiteConfig = siteConfig;
            Log.Trace(_debugName.CreateCallerLog($"SiteConfig '{siteConfig}'."));
            OutOfSync = true;
            try
            {
                // An empty Sites list leads to an undeploy rather than a deploy.
                if (siteConfig.Sites.Count > 0)
                {
                    _communication.Deploy(siteConfig);
                }
                else
                {
                    _communication.UnDeploy();
                }
            }
            catch (RpcException)
            {
                // Forgetting the config makes the next sync with the same object deploy again;
                // OutOfSync stays true because the throw skips the reset below.
                _synchronizedSiteConfig = null;
                throw; // rethrow so we force a reconnect
            }
            catch (OperationCanceledException e)
            {
                // Cancellation is only logged; the method then continues and clears OutOfSync as
                // if the sync had finished.
                Log.Warn(_debugName.CreateCallerLog($"Synchronizing VPN failed. Reason '{e.Message}'."));
            }
            OutOfSync = false;
        }

        /// <summary>
        /// Tells the channel about each gateway in turn. A cancelled disconnect is logged and the
        /// loop moves on to the next gateway. Any other exception stops the loop and propagates to
        /// the caller.
        /// </summary>
        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
        {
            foreach (var disconnectedGateway in disconnectedSites)
            {
                try
                {
                    _communication.Disconnect(disconnectedGateway);
                }
                catch (OperationCanceledException e)
                {
                    Log.Warn(_debugName.CreateCallerLog($"Disconnecting VPN failed. Reason '{e.Message}'."));
                }
            }
        }

        /// <summary>
        /// Builds a lambda that forwards each error code and message to whatever OnError
        /// subscribers exist when the error fires.
        /// </summary>
        private ErrorDelegate NotifyOnCommunicationError()
        {
            return (code, message) => { OnError?.Invoke(code, message); };
        }

        /// <summary>
        /// Every status report clears the platform pause flag first. Disconnected also forgets the
        /// recorded config, so the next sync redeploys. Statuses other than these two only clear
        /// the pause flag.
        /// </summary>
        private void OnCommunicationStatusChanged(VpnDriverCommunicationStatus status)
        {
            _platformTools.Pause = false;
            switch (status)
            {
                case VpnDriverCommunicationStatus.Disconnected:
                    _synchronizedSiteConfig = null;
                    Connected = false;
                    break;
                case VpnDriverCommunicationStatus.Connected:
                    Connected = true;
                    break;
            }
        }

        /// <summary>
        /// Pausing leaves the recorded config untouched, so only a resume forces the next
        /// SynchronizeSiteConfig to deploy again.
        /// </summary>
        private void OnPauseOrResumeReceived(bool pause)
        {
            _platformTools.Pause = pause; // Show/hide pause view
            if (!pause) // Resume
            {
                _synchronizedSiteConfig = null; // Ensure state is synchronized after suspended state
            }
        }

        private void NotifyOnNetworkIdleStatusReceived(uint secondsIdle)
        {
            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        /// <summary>
        /// Forwards the full site report first, then raises OnControlChannelErrorReceived once for
        /// each entry whose SiteState is Disconnected, using the entry's Key as the site id.
        /// Example: three sites with one Disconnected give one site-status event and one control
        /// channel error. A null Statuses skips the error loop.
        /// </summary>
        private void NotifyOnSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            Log.Debug(sites.Statuses?.ToArrayString());
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);

            if (sites.Statuses != null)
            {
                foreach (var control in sites.Statuses.Where(sitesStatus => sitesStatus.Value.SiteState == SiteState.Disconnected))
                {
                    OnControlChannelErrorReceived?.Invoke(control.Key);
                }
            }
        }

        private void NotifyOnControlChannelMessageReceived(string siteId, object message)
        {
            OnControlChannelMessageReceived?.Invoke(siteId, message);
        }

        private void NotifyOnControlChannelErrorReceived(string siteId)
        {
            OnControlChannelErrorReceived?.Invoke(siteId);
        }

        /// <summary>
        /// Passes the contract straight to the channel; unlike SynchronizeSiteConfig, no exceptions
        /// are caught here.
        /// </summary>
        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
        {
            _communication.SendToMessage(contract);
        }
    }
}
