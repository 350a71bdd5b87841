/*
 * Wraps the RPC link to the VPN driver. Outgoing calls (deploy, undeploy, disconnect, log level,
 * send-to, hello) go through SendNotification or one of the two SendRequest forms. Driver
 * callbacks come back through the public Handle methods, which VpnDriverRpcService reaches through
 * the instance it is given, and are re-raised as events. Transport failures (IOException,
 * TaskCanceledException, AggregateException) report the link as Disconnected and are rethrown as
 * IOException, while remote errors are passed to OnError. If the SslWrapper multi-user filter
 * loads at construction, a deployed site's allocated IPv4 is mapped through it, and the mapping is
 * removed on undeploy, disconnect and close.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Vpn;
using Shared.Utility;
using CommunicationStatus = Shared.Client.Logic.Components.VpnDriver.VpnDriverCommunicationStatus;

namespace Shared.Client.Logic.Components.VpnDriver
{
    using Options = System.Text.Json.JsonSerializerOptions;
    using Serializer = Utility.Json.Serializer;
    using System.Collections.Generic;
    using System.IO;
    using Base.Exceptions;
    using Base.Types;
    using Ssl;
    using Base.Stream.Interfaces;

    public class VpnDriverCommunication
    {
        private readonly VpnRpc _rpc;
        /// <summary>
        /// Set only when shim_mum_enable returns OK; every shim_mum mapping call below checks it
        /// first.
        /// </summary>
        private readonly bool _isMultiClient;

        public event Interfaces.ErrorDelegate OnError;
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public delegate void PauseOrResumeDelegate(bool pause);
        public event CommunicationStatusChangedDelegate OnStatusChanged;
        public event ControlChannelMessageReceivedDelegate OnSendToMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnSendToErrorReceived;
        public event PauseOrResumeDelegate OnPauseOrResumeReceived;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatusReceived;

        public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            // The RPC service gets this instance so driver callbacks land in the Handle methods.
            // HandleDisconnect is subscribed so that a dropped link both reports Disconnected and
            // clears the multi-user mapping.
            _rpc = new VpnRpc(new VpnDriverRpcService(this), vpnDriverCommunicationFactory);
            _rpc.OnDisconnected += HandleDisconnect;

            // NO_DLL is treated as the plain single-user case and logs nothing. Any other result
            // that is not OK also leaves multi-user mode off, but logs a warning.
            var mumResult = SslWrapper.shim_mum_enable();
            if (mumResult == SslWrapper.ShimMumResult.OK)
            {
                _isMultiClient = true;
                Log.Info("Multi-user mode enabled");
            }
            else if (mumResult != SslWrapper.ShimMumResult.NO_DLL)
            {
                Log.Warn($"Multi-user install found, but filter failed to load, error={mumResult}");
            }
        }

        public void HandlePauseResume(bool pause)
        {
            var direction = pause ? "Pause" : "Resume";
            Log.Info($"'{direction}' received from the driver.");
            OnPauseOrResumeReceived?.Invoke(pause);
        }

        public void HandleNetworkIdleStatus(UInt32 secondsIdle)
        {
            Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");
            OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
        }

        /// <summary>
        /// Status is reported as Connected as soon as the RPC link opens. A failed hello is only
        /// logged by HandleHello, so Connect still returns normally.
        /// </summary>
        public void Connect()
        {
            _rpc.Connect();
            SetStatus(CommunicationStatus.Connected);
            HandleHello();
        }

        private void MumRemoveMapping()
        {
            if (_isMultiClient)
            {
                Log.Info("Removing multi-user mapping");
                SslWrapper.shim_mum_remove_mapping();
            }
        }

        private void MumAddMapping(string ip)
        {
            if (_isMultiClient && (ip != null))
            {
                Log.Info($"Adding multi-user mapping for {ip}");
                SslWrapper.shim_mum_add_mapping(ip);
            }
        }

        /// <summary>
        /// HandleDisconnect runs first so listeners see Disconnected before the link is closed. The
        /// mapping removal then runs a second time; both calls are skipped outside multi-user mode.
        /// </summary>
        public void Close()
        {
            HandleDisconnect();
            _rpc.Close();
            MumRemoveMapping();
        }

        /// <summary>
        /// Only the first site's AllocatedIpv4 is mapped, so Sites needs at least one entry; a null
        /// address skips the mapping. The mapping is added only after the request returned without
        /// throwing.
        /// </summary>
        public void Deploy(SiteConfig siteConfig)
        {
            Log.Trace("deploy");
            SendRequest("deploy", siteConfig);
            MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
        }

        public void UnDeploy()
        {
            Log.Trace("undeploy");
            SendNotification("undeploy", null);
            MumRemoveMapping();
        }

        public void Disconnect(DisconnectedGateway disconnectedGateway)
        {
            Log.Trace("disconnect");
            SendNotification("disconnect", disconnectedGateway);
        }

        /// <summary>
        /// The level is sent as its enum name, and the driver must answer 0. A remote error goes to
        /// OnError and makes the generic SendRequest return default 0, so that case does not throw
        /// here.
        /// </summary>
        public void SetLogLevel(LogLevel logLevel)
        {
            Log.Trace("setloglevel");
            string logLevelString = logLevel.ToString();
            var res = SendRequest<int>("setloglevel", logLevelString);
            if (res != 0)
            {
                throw new OperationFailedException("Couldn't set loglevel");
            }
        }

        /// <summary>
        /// Waits at most 1000 ms. Every failure is downgraded to a warning, but a timeout or IO
        /// failure has already closed the RPC link and reported Disconnected inside SendRequest.
        /// </summary>
        public void LogExtraInfo()
        {
            Log.Trace("log-extra-info");
            try
            {
                SendRequest("log-extra-info", null, 1000);
            }
            catch (Exception)
            {
                Log.Warn("Failed to request logging of extra information.");
            }
        }

        private void HandleDisconnect()
        {
            SetStatus(CommunicationStatus.Disconnected);
            MumRemoveMapping();
        }

        private void SetStatus(CommunicationStatus status)
        {
            NotifyOnStatusChanged(status);
        }

        /// <summary>
        /// Notifications expect no reply. On a transport failure the link is reported disconnected,
        /// and the error is rethrown as an IOException that keeps only the message. Unlike
        /// SendRequest, this path does not close _rpc.
        /// </summary>
        private void SendNotification(string method, object parameter)
        {
            try
            {
                _rpc.Notification(method, parameter);
            }
            catch (Exception ex) when (ex is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();
                throw new IOException(ex.Message);
            }
        }

        /// <summary>
        /// The first catch must stay ahead of the second. An AggregateException wrapping a
        /// RemoteInvocationException means the driver answered with an error: the code goes to
        /// OnError and is rethrown as an RpcException with the same code and message, and the link
        /// stays open. Any other AggregateException, IO failure or cancellation (such as the
        /// timeout expiring) closes the link.
        /// </summary>
        private void SendRequest(string method, object parameters, int? timeoutMilliseconds = null)
        {
            try
            {
                _rpc.Request(method, parameters, timeoutMilliseconds);
            }
            catch (AggregateException ae) when (ae.InnerException is StreamJsonRpc.RemoteInvocationException remoteEx)
            {
                HandleError((VpnErrorCode) remoteEx.ErrorCode, remoteEx.Message);
                throw new RpcException(new RpcError {Code = remoteEx.ErrorCode, Message = remoteEx.Message});
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                _rpc?.Close();
                HandleDisconnect();
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Here a remote error is caught unwrapped and becomes default(T) after OnError, so callers
        /// must read default as failure. Transport failures report Disconnected but, unlike the
        /// void form, leave _rpc open.
        /// </summary>
        private T SendRequest<T>(string method, params object[] parameters) 
        {
            try
            {
                return _rpc.Request<T>(method, parameters);
            }
            catch (StreamJsonRpc.RemoteInvocationException e)
            {
                HandleError((VpnErrorCode) e.ErrorCode, e.Message);
                return default;
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();
                throw new IOException(e.Message);
            }
        }

        public void HandleOnLogDelegate(string logMessage)
        {
            Log.Debug("Log:" + logMessage);
        }

        public void HandleError(VpnErrorCode vpnErrorCode, string message)
        {
            OnError?.Invoke(vpnErrorCode, message);
        }

        /// <summary>
        /// The JSON is built only when debug logging is on. The dictionary is wrapped in a Sites
        /// object and forwarded with both addresses.
        /// </summary>
        public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
        {
            if (Log.IsDebugEnabled) Log.Debug($"OnStatus: '{Serializer.ToJson(sites)}'");
            NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
        }

        public void SendToMessage(VpnDriverControlChannelMessageContract contract)
        {
            if (Log.IsTraceEnabled) Log.Trace($"'{Serializer.ToJson(contract)}'");
            // Whatever Id the caller set is overwritten with the same fixed value on every
            // outgoing control-channel message.
            contract.Id = "staticid";
            SendNotification("send-to", contract);
        }

        /// <summary>
        /// The id is only logged; subscribers receive just the site id and the message.
        /// </summary>
        public void HandleOnSendToMessage(string id, string siteId, object message)
        {
            if (Log.IsDebugEnabled) Log.Debug($"'{id}', '{siteId}', '{Serializer.ToJson(message)}'");
            OnSendToMessageReceived?.Invoke(siteId, message);
        }

        public void HandleOnSendToError(string id, string siteId)
        {
            Log.Debug($"'{id}', '{siteId}'");
            OnSendToErrorReceived?.Invoke(siteId);
        }

        /// <summary>
        /// Also called by Connect. A send failure is logged and swallowed, but SendNotification has
        /// already reported the link as Disconnected by then.
        /// </summary>
        public void HandleHello()
        {
            try
            {
                SendNotification("hello", null);
            }
            catch (IOException e)
            {
                Log.Warn("Unable to send notification '" + e.Message + "'");
            }
        }

        void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        }

        void NotifyOnStatusChanged(CommunicationStatus status)
        {
            OnStatusChanged?.Invoke(status);
        }
    }
}
