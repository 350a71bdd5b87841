/*
 * Runs the client unattended by reacting to login prompts, suspend/resume, network address changes
 * and setup results. It turns these events into the status and error text that
 * ServiceConfigHandler reports. The handlers share _lastError and _newConfigReceived: Reload
 * raises the new-config flag, and a setup result clears it, as does a suspend/resume while not
 * idle. GetError hides the last error while that flag is set. A login prompt that carries an error
 * waits on the shared timeout before resubmitting, and Reload or a network address change cancels
 * that wait early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Shared.Base;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Service.Exceptions;
using ProviderActions = Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Service
{
    /// <summary>
    /// Methods that are intended to be used when running as a server, eg. in a service
    /// Not intended for use in UI
    /// </summary>
    public class ServiceUiHandler : ServiceConfigHandler, IDisposable
    {
        private readonly StatusProvider _statusProvider;
        private readonly IConfiguratorManager _configurationManager;
        private readonly IPlatformTools _platformTools;
        /// <summary>
        /// A single timeout instance is shared by the login wait and the handlers that cancel or
        /// reset it.
        /// </summary>
        private readonly BlockingTimeout _timeout = new(60000);

        /// <summary>
        /// True whenever the platform says this service should not be running; GetConnectionStatus
        /// checks it before anything else.
        /// </summary>
        public override bool Suspended => !_platformTools.ShouldIBeRunning;
        private string _lastError;
        private bool _newConfigReceived;
        private bool _stopRunning;

        public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configurationManager, IPlatformTools platformTools) : base(statusProvider)
        {
            _statusProvider = statusProvider;
            _configurationManager = configurationManager;
            _platformTools = platformTools;

            // These subscriptions are undone in Dispose, which also sets _stopRunning so that
            // pending or later login prompts are not acted on.
            NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
            _statusProvider.OnPendingConsumerActionsUpdated += ConsumerActionsUpdated;
            _statusProvider.OnSuspendOrResume += HandleSuspendOrResume;
            _statusProvider.SetupLogic.OnInitializeSetupResult += HandleInitializeSetupResult;
        }

        public void Dispose()
        {
            _stopRunning = true;
            NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;
            _statusProvider.OnPendingConsumerActionsUpdated -= ConsumerActionsUpdated;
            _statusProvider.OnSuspendOrResume -= HandleSuspendOrResume;
            _statusProvider.SetupLogic.OnInitializeSetupResult -= HandleInitializeSetupResult;
            _timeout.Dispose();
        }

        /// <summary>
        /// Clearing the error and raising the new-config flag makes GetError return null, and an
        /// idle status reads "Applying new config" until a setup result arrives. Cancelling the
        /// timeout ends a login wait early, and Reset readies it for the next wait.
        /// </summary>
        public override void Reload()
        {
            Log.Info("Reloading configuration.");
            _configurationManager.ReloadConfiguration();
            _lastError = null;
            _newConfigReceived = true;
            _statusProvider.ProfilesControlledByAdminCollectives = new List<string>();
            _statusProvider.ClearProfiles();
            _statusProvider.SetupLogic.RetrieveSetupAsync();
            _timeout.Cancel();
            _timeout.Reset();
        }

        protected override string GetConnectionStatus()
        {
            // Service suspension is checked first, then the connection state. States without their
            // own text fall back to the policy suspension message or the enum name.
            return Suspended ? "Suspended. Full Client is currently connected." : _statusProvider.ConnectionStatus switch
            {
                ConnectionStatus.Idle => _newConfigReceived ? "Applying new config" : "Waiting for configuration",
                ConnectionStatus.NoneConnected => "Connected to 0 gateways.",
                ConnectionStatus.PartiallyConnected => "Connected to some gateways but not all.",
                _ => _statusProvider.Suspended ? "Suspended on this network due to administrative policies" : _statusProvider.ConnectionStatus.ToString(),
            };
        }

        public void RequestLogout()
        {
            // Logging out is skipped while the connection is idle or already disconnecting.
            if (_statusProvider.ConnectionStatus is ConnectionStatus.Idle or ConnectionStatus.Disconnecting)
            {
                return;
            }
            _statusProvider.Logout(false);
        }

        protected override string GetError()
        {
            // While a new config is being applied, the previous error stays hidden.
            return _newConfigReceived ? null : _lastError;
        }

        private void HandleInitializeSetupResult(string errorMessage)
        {
            // Each setup result replaces the last error and ends the new-config phase, so GetError
            // shows this result's message.
            _lastError = errorMessage;
            _newConfigReceived = false;
        }
        
        private void ConsumerActionsUpdated()
        {
            var consumerActions = _statusProvider.GetPendingConsumerActions();
            if (consumerActions == null || consumerActions.Count == 0)
            {
                return;
            }
            // Only the first pending action is checked for a login prompt. Renew-certificate and
            // renew-credentials actions are then each submitted when they carry an error, and
            // otherwise cause a logout.
            if (consumerActions.First() is ProviderActions.ILoginAction loginAction)
            {
                HandleLoginAction(loginAction);
            }
            foreach (var action in consumerActions.Where(action => action is ProviderActions.RenewCertificateAction or ProviderActions.RenewCredentialsAction))
            {
                if (action.ErrorMessage.HasError())
                {
                    action.Submit();
                }
                else
                {
                    _statusProvider.Logout(false);
                }
            }
        }
        
        private void HandleSuspendOrResume()
        {
            // A suspend or resume that happens while not idle clears the error and the new-config
            // flag; the timeout is reset in either case.
            if (_statusProvider.ConnectionStatus != ConnectionStatus.Idle)
            {
                _lastError = null;
                _newConfigReceived = false;
            }

            _timeout.Reset();
        }

        /// <summary>
        /// Without an error, the action is answered from the configuration manager and handling
        /// ends. With an error, or when that answer throws ProviderNotSupportedException, the error
        /// is recorded, the handler waits on the timeout and then resubmits with links. A cancelled
        /// wait still resubmits unless Dispose has set _stopRunning.
        /// </summary>
        private void HandleLoginAction(ProviderActions.ILoginAction loginAction)
        {
            // Skips prompts that are already authenticating and any prompt that arrives after
            // Dispose.
            if (loginAction.Authenticating || _stopRunning)
            {
                Log.Debug("Nothing to do");
                return;
            }
            _lastError = loginAction.ErrorMessage?.Message;
            try
            {
                if (_lastError == null)
                {
                    loginAction.ServiceResponse(_configurationManager);
                    return;
                }
            }
            catch (ProviderNotSupportedException e)
            {
                Log.Warn(e.Message);
                _lastError = e.Message;
            }
            try
            {
                _newConfigReceived = false;
                _timeout.Timeout();
            }
            catch (OperationCanceledException)
            {
                Log.Debug("Timeout was cancelled");
                if (_stopRunning)
                {
                    return;
                }
            }
            loginAction.SubmitWithLinks(true);
        }

        private void HandleNetworkAddressChanged(object sender, EventArgs eventArgs)
        {
            // If the user is still authenticating when a new NIC gets active we cancel the user
            _timeout.Cancel();
            _timeout.Reset();
        }
    }
}
