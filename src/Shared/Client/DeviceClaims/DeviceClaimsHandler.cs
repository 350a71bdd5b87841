/*
 * Keeps the device's current claims token and rebuilds it on request. StartDeviceClaimsUpdate
 * passes the current token to UpdateDeviceClaims, which works under a lock. There it renews system
 * claims through DeviceClaimCollector, fills in on-demand claims and device-script output via
 * RetrieveNewDeviceClaimsToken, adds profile and settings claims, and swaps in the result.
 * PrepareDeviceScripts checks and downloads scripts, and RunDeviceScript runs them asynchronously
 * with continuations that add output to the same token. DeviceClaimsUpdated fires after a rebuild
 * only when the token changed, and on every AddReasonClaim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Setup = Shared.Client.Logic.Components.Setup.Setup;

namespace Shared.Client.DeviceClaims
{
    public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
    {

        private readonly Setup _setup;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly IOnDemandClaimProvider _onDemandClaimProvider;
        private readonly IDeviceScriptHandler _deviceScriptHandler;
        private readonly ISettingsManager _settingsManager;
        private readonly ClientType _clientType;
        /// <summary>
        /// Set after the first failed update, so the stack trace is logged once per handler. Every
        /// later failure still logs its message.
        /// </summary>
        private bool _stacktracePrinted;
        public event Action? DeviceClaimsNeedUpdate;
        public event DeviceClaimsUpdated? DeviceClaimsUpdated;
        public DeviceClaimsToken DeviceClaimsToken { get; private set; }
        /// <summary>
        /// Serialises rebuilds so two concurrent updates cannot interleave their renew-and-swap of
        /// DeviceClaimsToken.
        /// </summary>
        private readonly object _deviceClaimLock = new object();

        public DeviceClaimsHandler(Setup setup, AppConfiguration appConfig, ClientType clientType)
        {
            DeviceClaimsToken = new DeviceClaimsToken();
            _setup = setup;
            _systemInformationProvider = appConfig.SystemInformationProvider;
            _onDemandClaimProvider = appConfig.DemandClaimProvider;
            _deviceScriptHandler = appConfig.DeviceScriptHandler;
            _settingsManager = appConfig.SettingsManager;
            _clientType = clientType;
        }

        /// <summary>
        /// Resets to an empty token without raising DeviceClaimsUpdated.
        /// </summary>
        public void CleanUp()
        {
            DeviceClaimsToken = new DeviceClaimsToken();
        }

        /// <summary>
        /// Changes the current token in place and notifies subscribers every time, without checking
        /// whether anything changed.
        /// </summary>
        public void AddReasonClaim(string claimSuffix, string value)
        {
            DeviceClaimsToken.AddReasonClaim(claimSuffix, value);
            NotifyOnDeviceClaimsUpdated(DeviceClaimsToken);
        }

        /// <summary>
        /// Entry point for a rebuild. Any exception is logged and swallowed; if it happens before
        /// the swap, the previous token stays in place. The script handler is cleaned up whether or
        /// not the update succeeded.
        /// </summary>
        public virtual void StartDeviceClaimsUpdate(
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract>? deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>>? downloadFunction)
        {
            try
            {
                UpdateDeviceClaims(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
            }
            catch (Exception e)
            {
                Log.Error($"Device claim update failed '{e.Message}'");
                if (!_stacktracePrinted)
                {
                    Log.Error(e.StackTrace);
                    _stacktracePrinted = true;
                }
            }
            finally
            {
                _deviceScriptHandler.CleanUp();
            }
        }

        protected void UpdateDeviceClaims(
            DeviceClaimsToken? oldDeviceClaimsToken,
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract>? deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>>? downloadFunction)
        {
            bool tokenChanged = false;
            DeviceClaimsToken newDeviceClaimsToken = null;
            lock (_deviceClaimLock)
            {
                // A null old token becomes an empty one, so the comparison below reports a change
                // whenever any claim is produced.
                if (oldDeviceClaimsToken == null)
                    oldDeviceClaimsToken = new DeviceClaimsToken();
                // RenewAndMigrateClaims returns a new token. RetrieveNewDeviceClaimsToken adds to
                // and returns that same instance, so renewedToken and newDeviceClaimsToken are one
                // object.
                DeviceClaimsToken renewedToken =
                    _systemInformationProvider.RenewAndMigrateClaims(oldDeviceClaimsToken, _clientType);

                newDeviceClaimsToken = RetrieveNewDeviceClaimsToken(renewedToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
                AddSpaKeyAndProfileClaims(newDeviceClaimsToken);
                newDeviceClaimsToken.AddClaim("PPModeEnabled", _settingsManager.ProtectionProfileMode);
                // This flag is read from the settings manager, whereas CanRunDeviceScripts checks
                // the Setup flag of the same name.
                newDeviceClaimsToken.AddClaim("deviceScriptsDisabled", _settingsManager.AreScriptsDisabled);

                DeviceClaimsToken = newDeviceClaimsToken;
                // Equality is checked inside the lock, but the event is raised outside it, so
                // subscribers run without holding _deviceClaimLock.
                tokenChanged = !oldDeviceClaimsToken.Equals(newDeviceClaimsToken);
            }

            if (tokenChanged)
            {
                NotifyOnDeviceClaimsUpdated(newDeviceClaimsToken);
            }
        }

        private void AddSpaKeyAndProfileClaims(DeviceClaimsToken token)
        {
            Logic.Components.Profiles.Profile? selectedProfile = _setup?.SelectedProfile;
            if (selectedProfile != null)
            {
                // Uses the selected profile's SPA name, falling back to the built-in SPA config's
                // name when none is set. spaKey and profileName are absent when no profile is
                // selected.
                string spaKey = selectedProfile.ControllerUrl.Spa != null
                    ? selectedProfile.ControllerUrl.Spa.Name
                    : SpaConfig.BuiltIn().Name;
                token.AddClaim("spaKey", spaKey);
                token.AddClaim("profileName", selectedProfile.Name);
            }

            // profileHostnames is always added. It lists the host of each profile's controller
            // URL, or is an empty list when there is no setup.
            token.AddClaim("profileHostnames",
                new ComparableList((_setup?.Profiles ?? new List<Logic.Components.Profiles.Profile>()).Select(profile => profile.ControllerUrl.Url.Host).ToList()));
        }

        private DeviceClaimsToken RetrieveNewDeviceClaimsToken(
            DeviceClaimsToken deviceClaimsToken,
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract>? deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>>? downloadFunction)
        {
            // Scripts are prepared only when allowed and at least one checksum is given; otherwise
            // scriptTasks stays empty.
            bool runDeviceScripts = CanRunDeviceScripts();
            var scriptTasks = new Dictionary<string, Task<string>>();
            if (runDeviceScripts
                && (deviceScriptChecksums != null && deviceScriptChecksums.Count > 0))
            {
                scriptTasks = PrepareDeviceScripts(deviceScriptChecksums, downloadFunction);
            }

            var onDemandClaimTasks = new List<Task>();

            Log.Info("Processing on-demand claims.");
            int runScriptTimeout = _settingsManager.TimeoutSettings.RunScriptTimeout;
            foreach (OnDemandClaimContract onDemandClaim in onDemandClaims ?? new List<OnDemandClaimContract>())
            {
                // A runScript claim is skipped when scripts are not allowed. It is also skipped
                // when the script has no scriptTasks entry, i.e. it was neither saved locally nor
                // scheduled for download. Other commands run synchronously through
                // GetOnDemandClaimValue, and null results add no claim.
                if (onDemandClaim.Command == "runScript")
                {
                    string scriptName = onDemandClaim.Parameters["name"];
                    if (!runDeviceScripts)
                    {
                        Log.Info($"Skipping device script '{scriptName}' because Client is running in elevated mode or has device scripts disabled.");
                        continue;
                    }

                    if (!scriptTasks.ContainsKey(scriptName))
                    {
                        Log.Warn($"Failed to execute script '{scriptName}'.");
                        continue;
                    }

                    var tasks = RunDeviceScript(deviceClaimsToken, runScriptTimeout, onDemandClaim, scriptTasks, scriptName);
                    onDemandClaimTasks.AddRange(tasks);
                }
                else
                {
                    var onDemandClaimValue = _onDemandClaimProvider.GetOnDemandClaimValue(onDemandClaim);
                    if (onDemandClaimValue != null)
                    {
                        deviceClaimsToken.AddClaim(onDemandClaim.ClaimName, onDemandClaimValue);
                    }
                }
            }

            // The same millisecond timeout bounds each script and the wait for all of them. On
            // expiry only a warning is logged, and unfinished tasks are not cancelled.
            if (onDemandClaimTasks.Count > 0 && !Task.WaitAll(onDemandClaimTasks.ToArray(), runScriptTimeout))
            {
                Log.Warn($"Not all on-demand device scripts are complete after {runScriptTimeout} milliseconds.");
            }

            return deviceClaimsToken;
        }

        /// <summary>
        /// Scripts run only for non-headless clients, when the process is not elevated and Setup
        /// does not disable them. The method is virtual so subclasses can change the rule.
        /// </summary>
        protected virtual bool CanRunDeviceScripts()
        {
            bool setupScriptsDisabled = _setup?.AreScriptsDisabled ?? false;
            return !_clientType.IsServiceType()
                && !_systemInformationProvider.IsElevated()
                && !setupScriptsDisabled;
        }

        private IEnumerable<Task> RunDeviceScript(
            DeviceClaimsToken deviceClaimsToken,
            int runScriptTimeout,
            OnDemandClaimContract onDemandClaim,
            Dictionary<string, Task<string>> scriptTasks,
            string scriptName)
        {
            var tasks = new List<Task>();

            // args is optional; when it is absent the variable is null and is passed on as null.
            onDemandClaim.Parameters.TryGetValue("args", out var args);

            var parseTask = _deviceScriptHandler.RunDeviceScriptAsync(scriptTasks[scriptName], args, runScriptTimeout);

            // The continuation runs on the thread pool once the script ends, whether or not it
            // succeeded. Reading Result of a faulted or cancelled task throws AggregateException,
            // which is logged instead of adding a claim. Empty output adds no claim either.
            var addClaimTask = parseTask.ContinueWith(task =>
                {
                    try
                    {
                        string? parsedOutput = task.Result;
                        if (!string.IsNullOrEmpty(parsedOutput))
                        {
                            deviceClaimsToken.AddClaim(onDemandClaim.ClaimName, parsedOutput);
                        }
                    } 
                    catch (AggregateException ex)
                    {
                        Log.Warn($"Run script '{scriptName}' has failed. Reason: {ex.InnerException?.Message}");
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);

            // Both tasks are returned so the caller's WaitAll also waits for the claim to be
            // added, not just for the script.
            tasks.Add(parseTask);
            tasks.Add(addClaimTask);

            return tasks;
        }

        private Task CreateDownloadScriptsTaskAsync(
            Dictionary<string, string> scriptsToDownload,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // The download runs on the thread pool with the names of the scripts that need it.
            // SaveScriptsAsync receives the still-pending task.
            Task<List<DeviceScriptFileContract>?> downloadTask =
                Task.Run(() => downloadFunction(scriptsToDownload.Keys));
            return _deviceScriptHandler.SaveScriptsAsync(downloadTask);
        }

        private Dictionary<string, Task<string>> PrepareDeviceScripts(
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>>? downloadFunction)
        {
            Task? downloadTask = null;
            Dictionary<string, string>? savedScripts;
            // CheckScripts splits the checksums into scripts to download, returned here, and
            // scripts already saved, returned through savedScripts.
            Dictionary<string, string> scriptsToDownload = _deviceScriptHandler.CheckScripts(deviceScriptChecksums, out savedScripts);
            if (downloadFunction != null && scriptsToDownload.Count > 0)
            {
                Log.Info($"Downloading device scripts: {scriptsToDownload.Keys.ToArrayString()}");
                downloadTask = CreateDownloadScriptsTaskAsync(scriptsToDownload, downloadFunction);
            }

            var scriptTasks = new Dictionary<string, Task<string>>();
            foreach (DeviceScriptChecksumContract deviceScript in deviceScriptChecksums)
            {
                // A script needing download gets a continuation that returns its scriptsToDownload
                // entry once download and save finish. With NotOnFaulted, a failed download leaves
                // that continuation cancelled. Without a downloadFunction, such a script falls to
                // the saved check and gets no entry unless it was saved.
                if (scriptsToDownload.ContainsKey(deviceScript.Name) && downloadTask != null)
                {
                    scriptTasks.Add(deviceScript.Name, downloadTask.ContinueWith(
                        task => scriptsToDownload[deviceScript.Name], CancellationToken.None, TaskContinuationOptions.NotOnFaulted,
                        TaskScheduler.Default));
                }
                else if (savedScripts?.ContainsKey(deviceScript.Name) ?? false)
                {
                    scriptTasks.Add(deviceScript.Name, Task.FromResult(savedScripts[deviceScript.Name]));
                }
            }

            return scriptTasks;
        }

        /// <summary>
        /// Null-conditional invoke: with no subscribers, nothing happens.
        /// </summary>
        private void NotifyOnDeviceClaimsUpdated(DeviceClaimsToken? deviceClaimsToken) => DeviceClaimsUpdated?.Invoke(deviceClaimsToken);

        /// <summary>
        /// Protected so subclasses can ask listeners for a rebuild.
        /// </summary>
        protected void NotifyOnDeviceClaimsNeedUpdate() => DeviceClaimsNeedUpdate?.Invoke();
    }
}
