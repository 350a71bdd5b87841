/*
 * Runs all setup work for the client: loading and selecting profiles, creating, switching and
 * removing them, and applying profile lists pushed by a collective. The public methods wrap this
 * work in unstarted tasks and put them in a concurrent queue, and most of them raise
 * OnSetupWillBeUpdated. Process is the only place those tasks run: it runs them synchronously on
 * the caller's thread and raises OnSetupUpdated after each one. The constructor already queues a
 * first retrieval, so nothing happens until Process is called. For service or web hosts, a retry
 * timer that grows its interval queues a new retrieval whenever the queue is idle and the timer
 * has expired.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Setup;

public class SetupLogic
{
    public delegate void InitializeSetupResult(string errorMessage);

    public delegate void SetupUpdated();

    /// <summary>
    /// CreateNewProfileAsync is the only caller here that can pass true; every other caller passes
    /// false.
    /// </summary>
    public delegate void SetupWillBeUpdated(bool autoLogin = false);

    private readonly Setup _currentSetup;
    private readonly ISettingsManager _settingsManager;
    private readonly Func<IControllerLoginApi> _controllerLoginApiFactory;

    /// <summary>
    /// Holds cold tasks, built with new Task and never started. Any thread may enqueue, but only
    /// Process dequeues and runs them, so setup state is changed from one place at a time.
    /// </summary>
    private readonly ConcurrentQueue<Task> _taskProcessingQueue = new ConcurrentQueue<Task>();

    /// <summary>
    /// Starts inactive. Each retrieval on a service or web host restarts it in Normal behavior, and
    /// a successful profile creation resets it.
    /// </summary>
    private readonly RetryTimer _headlessRetryTimer;

    public event SetupWillBeUpdated? OnSetupWillBeUpdated;

    public event SetupUpdated? OnSetupUpdated;

    public event InitializeSetupResult? OnInitializeSetupResult;

    /// <summary>
    /// Set to true only in InitializeSetup, once at least one stored default or controller URL
    /// passes validation. Nothing in this class sets it back to false.
    /// </summary>
    public bool WillMigrate { get; private set; }

    public SetupLogic(
        Setup setup,
        ISettingsManager settingsManager,
        Func<IControllerLoginApi> controllerLoginApiFactory)
    {
        _currentSetup = setup;
        _settingsManager = settingsManager;
        _controllerLoginApiFactory = controllerLoginApiFactory;
        _headlessRetryTimer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);
        // Only queues the work; no profiles are loaded until the first Process call.
        RetrieveSetupAsync();
    }

    public void RetrieveSetupAsync()
    {
        // Pending collective configurations are applied before Preload, so the profile list read
        // below already contains their changes.
        _taskProcessingQueue.Enqueue(new Task(delegate
        {
            if (_settingsManager.IsService || _settingsManager.IsWeb)
            {
                // Restarting on every retrieval keeps retries going until a profile is created.
                // Process checks this timer only while the queue is empty.
                _headlessRetryTimer.RestartTimer(Time.GetTimeInSecondsSinceStart(), RetryTimer.Behavior.Normal);
            }
            ApplyProfileConfigurationsFromDisk();
            _currentSetup.Preload();
            List<string> profileIds = (from p in _currentSetup.Profiles
                select p.ExtractedId).ToList();
            string selectedProfileId = _settingsManager.Profile;
            // With no stored profiles, setup falls back to the URLs kept in settings.
            if (profileIds.Count == 0)
            {
                Log.Info("No profiles found. Checking stored setup.");
                InitializeSetup();
                return;
            }
            // A stale selection is replaced and saved. For example, with profiles [a, b] and a
            // stored selection of "c", profile "a" is selected and "c" is overwritten in settings.
            if (!profileIds.Contains(selectedProfileId))
            {
                selectedProfileId = profileIds.First();
                _settingsManager.Profile = selectedProfileId;
            }
            _currentSetup.SetProfile(selectedProfileId);
        }));
        // Raised after the enqueue but before the task runs. Listeners see the notice ahead of the
        // change itself.
        this.OnSetupWillBeUpdated?.Invoke(autoLogin: false);
    }

    private void InitializeSetup()
    {
        // Cleared first so that only errors from this run are reported. CheckProfile and the
        // creation loop below can set it again.
        _currentSetup.ErrorMessage = null;
        List<string> defaultProfiles = _settingsManager.DefaultProfiles ?? new List<string>();
        string controllerUrl = _settingsManager.ControllerUrl?.ToString();
        // Append adds the controller URL even when it is null. The filter drops null and empty
        // entries before CheckProfile sees them. Every rejected URL overwrites ErrorMessage, so
        // the last rejection wins.
        List<string> profileUrls = defaultProfiles.Append(controllerUrl).Where(x => !string.IsNullOrEmpty(x) && CheckProfile(x)).ToList();
        if (!profileUrls.Any())
        {
            Log.Info("No setup is stored.");
            // Tells apart settings that were given but failed validation from settings that are
            // absent. If DefaultProfiles holds only empty strings and no controller URL is set, no
            // check ran, ErrorMessage is still null, and the generic invalid-URL message is used.
            if (defaultProfiles.Any() || !string.IsNullOrEmpty(controllerUrl))
            {
                // ??= keeps the specific message that CheckProfile recorded and only falls back to
                // the generic one.
                _currentSetup.ErrorMessage ??= Resources.DisplayMessages.InvalidControllerUrl;
                this.OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
            }
            else
            {
                this.OnInitializeSetupResult?.Invoke("No profiles configured.");
            }
            return;
        }
        Log.Info("Found stored default profile(s).");
        // Set before any creation is attempted, so it stays true even if every creation below
        // fails.
        WillMigrate = true;
        List<Profile> profiles = new List<Profile>();
        // A URL that fails with ErrorMessageException records its message and the loop goes on.
        // Any other exception from CreateProfile leaves this method.
        foreach (string url in profileUrls)
        {
            try
            {
                profiles.Add(CreateProfile(url));
            }
            catch (ErrorMessageException ex)
            {
                _currentSetup.ErrorMessage = ex.ErrorMessage.Message;
            }
        }
        if (profiles.Count > 0)
        {
            _currentSetup.Preload();
            // The profile matching the saved selection wins; otherwise the last one created is
            // used. For example, if URLs x and y both succeed and neither matches the saved
            // selection, y is selected.
            Profile profile = profiles.Find(profile => profile.ExtractedId == _settingsManager.Profile) ?? profiles.Last();
            _currentSetup.SetProfile(profile);
        }
        // Raised even after partial success, carrying the last recorded error, or null if every
        // URL worked.
        this.OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
    }

    private bool CheckProfile(string url)
    {
        try
        {
            // Validation uses the list of admin-controlling collectives from settings, while
            // CreateProfile builds its list from stored profiles. Any UrlException rejects the
            // URL.
            UrlFormatter.ValidateControllerUrl(url, _settingsManager.ProfilesControlledByAdminCollectives, out var _);
        }
        catch (UrlException ex)
        {
            if (ex.UserFriendlyError == Resources.DisplayMessages.ProfilesControlledByAdmin)
            {
                Log.Warn("Stored profile cannot be applied because the Collective's Client profile configuration still has control. Please use the configurator tool to re-claim control.");
            }
            else
            {
                Log.Warn(ex.Message);
            }
            // The user-facing text is kept for InitializeSetup to report.
            _currentSetup.ErrorMessage = ex.UserFriendlyError;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Raises no OnSetupWillBeUpdated. The returned awaiter completes only after a later Process
    /// call runs the task.
    /// </summary>
    public TaskAwaiter AcceptUserApprovalAsync()
    {
        Task task = new Task(delegate
        {
            _currentSetup.AcceptUserApproval();
        });
        _taskProcessingQueue.Enqueue(task);
        return task.GetAwaiter();
    }

    public Profile FindProfile(Uri controllerUrl, string identityProviderName)
    {
        return _currentSetup.FindProfile(controllerUrl, identityProviderName);
    }

    public IList<Profile> ListProfiles()
    {
        return _currentSetup.FetchAllProfiles();
    }

    public TaskAwaiter<Profile> CreateNewProfileAsync(string url, bool autoLogin = false)
    {
        // Unlike most other queue methods, this raises the notice before the task is queued.
        this.OnSetupWillBeUpdated?.Invoke(autoLogin);
        // A failure in CreateProfile faults this task and reaches the caller through the awaiter.
        Task<Profile> task = new Task<Profile>(delegate
        {
            Profile profile = CreateProfile(url);
            _currentSetup.SetProfile(profile);
            _currentSetup.SynchronizeProfile(profile);
            return profile;
        });
        _taskProcessingQueue.Enqueue(task);
        return task.GetAwaiter();
    }

    private Profile CreateProfile(string url)
    {
        Log.Info("Creating a profile.");
        try
        {
            // Validation receives the distinct, non-empty ConfiguringCollective values of every
            // stored profile.
            List<string> configuringCollectiveIds = _currentSetup.FetchAllProfiles()
                .Select(x => x.ConfiguringCollective)
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToList();
            Uri validatedUrl = UrlFormatter.ValidateControllerUrl(url, configuringCollectiveIds, out var urlConfig);
            ControllerUrl controllerUrl = new ControllerUrl(validatedUrl, urlConfig.Spa);
            using IControllerLoginApi controllerLoginApi = _controllerLoginApiFactory();
            // Besides the identity provider, the controller returns a CA certificate to store and
            // possibly a next CA fingerprint.
            controllerLoginApi.InitializeController(controllerUrl, urlConfig.CaFingerprint, urlConfig.IdentityProviderName, urlConfig.NextCaFingerprint, out var identityProvider, out var newCaCertificate, out var nextCaFingerprint);
            // Without a configured name, a host h and provider p give the name "h-p".
            string profileName = urlConfig.ProfileName ?? validatedUrl.Host + "-" + identityProvider.Name;
            ProfileGrouping? grouping = null;
            // A next fingerprint returned by the controller takes precedence over the one in the
            // URL.
            Profile profile = new Profile(profileName, controllerUrl, nextCaFingerprint ?? urlConfig.CaFingerprint, identityProvider, 0, null, null, grouping);
            _currentSetup.StoreProfile(profile, newCaCertificate);
            _headlessRetryTimer.Reset();
            return profile;
        }
        catch (UrlException ex)
        {
            Log.Info(ex.Message);
            // Converts the failure into ErrorMessageException carrying the user-friendly text,
            // which InitializeSetup catches. Other exceptions are logged and rethrown unchanged.
            throw new ErrorMessageException(ex.UserFriendlyError);
        }
        catch (Exception ex)
        {
            Log.Warn("Failed to create profile: " + ex.Message);
            throw;
        }
    }

    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        // Returns the cold task; awaiting it completes only once Process has run it.
        Task task = new Task(ApplyProfileConfigurationsFromDisk);
        _taskProcessingQueue.Enqueue(task);
        this.OnSetupWillBeUpdated?.Invoke(autoLogin: false);
        return task;
    }

    private void ApplyProfileConfigurationsFromDisk()
    {
        // Each stored configuration is applied on its own. A failing one is logged and the loop
        // moves on to the next.
        foreach (var configuration in _currentSetup.GetAndDeleteProfileConfigurations())
        {
            ConfiguringCollectiveIdentifier configuringCollectiveIdentifier = configuration.Item1;
            List<Controller.Contracts.ProfileContract> profiles = configuration.Item2;
            try
            {
                ApplyProfileConfiguration(profiles.ToProfileConfigurations(), configuringCollectiveIdentifier);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to apply profile configuration: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns true only when changes are stored for later and the settings are not marked Silent.
    /// Every other path returns false.
    /// </summary>
    public bool HandleProfileConfiguration(Controller.Contracts.ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        // When the admin gives up control, the collective is removed from stored profiles and from
        // the settings list, and nothing more is applied.
        if (!profileSettings.ControlledByAdmin)
        {
            _currentSetup.RemoveConfiguringCollectiveForCaFingerprint(configuringCollectiveIdentifier.CaFingerprint);
            _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives.RemoveIfPresent(configuringCollectiveIdentifier.CaFingerprint);
            return false;
        }
        List<ProfileConfiguration> configuredProfiles = profileSettings.Profiles.ToProfileConfigurations();
        List<Profile> oldProfiles = _currentSetup.Profiles;
        try
        {
            // Acts only if at least one of four kinds of change exists: new profiles, updated
            // profiles, user-added profiles, or removed profiles.
            if (configuredProfiles.SelectNewProfiles(oldProfiles).Any() || configuredProfiles.SelectProfilesToBeUpdated(oldProfiles, configuringCollectiveIdentifier.CaFingerprint).Any() || oldProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier).Any() || oldProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).Any())
            {
                if (applyProfilesDirectly)
                {
                    // The returned task is not awaited; the changes take effect on a later Process
                    // call.
                    ApplyProfileConfigurationAsync(configuredProfiles, configuringCollectiveIdentifier);
                }
                else
                {
                    // The raw contracts are kept so the next retrieval applies them through
                    // ApplyProfileConfigurationsFromDisk.
                    _currentSetup.StoreProfileConfiguration(configuringCollectiveIdentifier, profileSettings.Profiles);
                    return !profileSettings.Silent;
                }
            }
            else
            {
                // With nothing to change, stored pending configurations are discarded.
                _currentSetup.DeleteProfileConfigurations();
            }
            return false;
        }
        catch (ArgumentException ex)
        {
            Log.Error("Failed to receive profile configuration: " + ex.Message);
            return false;
        }
    }

    private Task ApplyProfileConfigurationAsync(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        this.OnSetupWillBeUpdated?.Invoke(autoLogin: false);
        Task task = new Task(delegate
        {
            ApplyProfileConfiguration(configuredProfiles, configuringCollectiveIdentifier);
        });
        _taskProcessingQueue.Enqueue(task);
        return task;
    }

    private void ApplyProfileConfiguration(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        Log.Info("Applying profile configuration from collective");
        // Records the collective as controlling, which later makes CheckProfile reject stored
        // URLs.
        _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives.AddIfNotPresent(configuringCollectiveIdentifier.CaFingerprint);
        // A snapshot, so the later store and remove calls do not change the list being compared.
        List<Profile> oldProfiles = _currentSetup.FetchAllProfiles().ToList();
        List<Profile> profilesToUpdate = new List<Profile>();
        List<ProfileConfiguration> profilesToInitialize = new List<ProfileConfiguration>();
        IEnumerable<ProfileConfiguration> newProfiles = configuredProfiles.SelectNewProfiles(oldProfiles);
        IEnumerable<Profile> changedProfiles = configuredProfiles.SelectProfilesToBeUpdated(oldProfiles, configuringCollectiveIdentifier.CaFingerprint);
        IEnumerable<Profile> profilesAddedByUser = oldProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier);
        List<Profile> profilesToRemove = oldProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).ToList();
        profilesToInitialize.AddRange(newProfiles);
        profilesToUpdate.AddRange(changedProfiles);
        // A user-added profile with no matching entry is removed. A match with the same identity
        // provider name, compared case-insensitively, is turned into a collective-managed profile
        // that keeps its provider. Any other match is set up again from scratch.
        foreach (Profile userProfile in profilesAddedByUser)
        {
            ProfileConfiguration profileConfiguration = configuredProfiles.FirstOrDefault(configuredProfile => configuredProfile.IsSameProfileAs(userProfile));
            if (profileConfiguration == null)
            {
                profilesToRemove.Add(userProfile);
                continue;
            }
            if (userProfile.IdentityProvider.Name.Equals(profileConfiguration.IdentityProviderName, StringComparison.InvariantCultureIgnoreCase))
            {
                profilesToUpdate.Add(new Profile(profileConfiguration, userProfile.IdentityProvider, configuringCollectiveIdentifier.CaFingerprint));
            }
            else
            {
                profilesToInitialize.Add(profileConfiguration);
            }
        }
        // Each initialization contacts the controller in turn. An exception here stops the
        // remaining steps of this method.
        foreach (ProfileConfiguration profile in profilesToInitialize)
        {
            Log.Info("Initializing new " + profile.ToLogString() + ".");
            InitializeAndStoreProfile(profile, configuringCollectiveIdentifier.CaFingerprint);
        }
        foreach (Profile profile in profilesToRemove)
        {
            Log.Info("Removing " + profile.ToLogString() + ".");
            // Removal is queued, not done at once. Because Process keeps dequeuing until the queue
            // is empty, the removal still runs during the same Process call.
            RemoveProfileAsync(profile);
        }
        foreach (Profile profile in profilesToUpdate)
        {
            Log.Info("Updating " + profile.ToLogString() + ".");
            // No certificate is passed for updated profiles.
            _currentSetup.StoreProfile(profile, null);
        }
        _currentSetup.Preload();
        // Run last, after every change has been stored, so a later retrieval does not apply the
        // same configuration again.
        _currentSetup.GetAndDeleteProfileConfigurations();
    }

    private void InitializeAndStoreProfile(ProfileConfiguration profile, string configuringCollective)
    {
        string previousCaFingerprint = null;
        using IControllerLoginApi controllerLoginApi = _controllerLoginApiFactory();
        // No previous fingerprint is passed, and the next-fingerprint output is discarded.
        controllerLoginApi.InitializeController(profile.ControllerUrl, profile.CaFingerprint, profile.IdentityProviderName, previousCaFingerprint, out var identityProvider, out var newCaCertificate, out var _);
        _currentSetup.StoreProfile(new Profile(profile, identityProvider, configuringCollective), newCaCertificate);
    }

    public void SetProfileAsync(string profileId)
    {
        this.OnSetupWillBeUpdated?.Invoke(autoLogin: false);
        Task task = new Task(delegate
        {
            // The check runs when the task executes, so it compares against whatever selection is
            // current at that moment.
            if (_currentSetup.SelectedProfile?.ExtractedId == profileId)
            {
                Log.Info("Ignoring profile change to the same profile.");
            }
            else
            {
                _currentSetup.SetProfile(profileId);
            }
        });
        _taskProcessingQueue.Enqueue(task);
    }

    public void RefreshSelectedProfileAsync()
    {
        // Only a selected profile that has both an ID and a grouping is re-selected.
        if (_currentSetup.SelectedProfile?.ExtractedId == null || _currentSetup.SelectedProfile!.Grouping == null)
        {
            return;
        }
        this.OnSetupWillBeUpdated?.Invoke(autoLogin: false);
        Task task = new Task(delegate
        {
            _currentSetup.SetProfile(_currentSetup.SelectedProfile!.ExtractedId);
        });
        _taskProcessingQueue.Enqueue(task);
    }

    public void RemoveProfileAsync(Profile profile)
    {
        this.OnSetupWillBeUpdated?.Invoke(autoLogin: false);
        Task task = new Task(delegate
        {
            _currentSetup.RemoveProfile(profile);
        });
        _taskProcessingQueue.Enqueue(task);
    }

    public bool Process(Time currentTime)
    {
        if (!_taskProcessingQueue.IsEmpty)
        {
            // Tasks queued while draining, for example by RetrieveSetupAsync or
            // RemoveProfileAsync, also run in this same loop.
            while (_taskProcessingQueue.TryDequeue(out var task))
            {
                task.RunSynchronously();
                this.OnSetupUpdated?.Invoke();
            }
        }
        else if (_settingsManager.IsService || _settingsManager.IsWeb)
        {
            // Returning early here skips the Loading reset below until the timer expires.
            if (!_headlessRetryTimer.HasTimedOut(currentTime))
            {
                return false;
            }
            // The queued retrieval runs on the next Process call.
            RetrieveSetupAsync();
        }
        if (_taskProcessingQueue.IsEmpty && _currentSetup.Loading)
        {
            // Loading is cleared only once the queue is empty, with one extra update notice.
            _currentSetup.Loading = false;
            this.OnSetupUpdated?.Invoke();
        }
        // True means no work is pending and a setup exists.
        return _taskProcessingQueue.IsEmpty && _currentSetup.Created;
    }

    public void ReloadProfilesForWebAsync()
    {
        // Ignored while a load is in progress.
        if (_currentSetup.Loading)
        {
            return;
        }
        // Drops every task already queued without running it.
        _taskProcessingQueue.Clear();
        this.OnSetupWillBeUpdated?.Invoke(autoLogin: false);
        Task task = new Task(delegate
        {
            Log.Info("Reloading profiles.");
            _currentSetup.ReloadProfilesForWeb();
            // Queues the retrieval while Process is still draining, so it runs in the same call.
            RetrieveSetupAsync();
        });
        _taskProcessingQueue.Enqueue(task);
    }
}
