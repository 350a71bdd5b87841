/*
 * Manages connection profiles kept in secure storage, along with an in-memory list and the
 * currently selected profile. Most lookups go through FetchAllProfiles, which reads storage again
 * on every call. Profiles is a cached list: Preload and ReloadProfilesForWeb refresh it, while
 * SynchronizeProfile, RemoveProfile and the fingerprint methods patch it. Selection is copied into
 * the settings manager so the chosen profile id persists. Profiles are written as JSON under their
 * ExtractedId. Profile configurations are stored as pairs of JSON strings, and the call that reads
 * them back also deletes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

public class Setup
{
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;

    /// <summary>
    /// Cached list that can lag behind storage: StoreProfile writes only to storage, so callers
    /// refresh this list or patch it with SynchronizeProfile.
    /// </summary>
    public List<Profile> Profiles { get; private set; } = new();

    public Profile? SelectedProfile { get; private set; }

    public bool Created => SelectedProfile != null;

    /// <summary>
    /// Starts true; while it stays true, StatusProviderExtensions.GetView shows the Setup view even
    /// if a profile is selected.
    /// </summary>
    public bool Loading { get; set; } = true;

    public string? ErrorMessage { get; set; }

    public bool AreScriptsDisabled => _settingsManager.AreScriptsDisabled;

    public bool UserApproval => _settingsManager.HasUserApproval;

    public Setup(ISettingsManager settingsManager, ISecureStorage secureStorage)
    {
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
    }

    public List<Profile> FetchAllProfiles()
    {
        // Loads every stored id on each call, so the result reflects storage writes that Profiles
        // has not picked up yet.
        return _secureStorage.FetchProfileIds().Select(_secureStorage.LoadProfile).ToProfilesSafe();
    }

    public void Preload()
    {
        Profiles = FetchAllProfiles();
    }

    public Profile? FindProfile(Uri controllerUrl, string identityProviderName)
    {
        // Matches on Uri.Host only, so scheme, port and path are ignored. The provider name is
        // compared case-insensitively. Returns the first match, or null if none matches.
        return FetchAllProfiles().Find(profile => profile.ControllerUrl.Url.Host == controllerUrl.Host
                                                  && string.Equals(profile.IdentityProvider.Name, identityProviderName, StringComparison.InvariantCultureIgnoreCase));
    }

    public void StoreProfile(Profile profile, string? newCaCertificate)
    {
        // RenameIfExists is given the profiles stored before this write.
        profile.RenameIfExists(FetchAllProfiles());
        // A null certificate leaves any CA certificate already stored for this host untouched;
        // otherwise the certificate is stored keyed by controller host.
        if (newCaCertificate != null)
        {
            _secureStorage.StoreCaCertificate(profile.ControllerUrl.Url.Host, newCaCertificate);
        }

        _secureStorage.StoreProfile(profile.ExtractedId, profile.ToJson());
        Log.Info($"Stored {profile.ToLogString()}.");
    }

    public void SynchronizeProfile(Profile profile)
    {
        // Removes every cached entry with the same ExtractedId before appending, so at most one
        // entry per id remains; a replaced profile moves to the end of the list.
        Profiles.RemoveAll(existing => existing.ExtractedId == profile.ExtractedId);
        Profiles.Add(profile);
    }

    public void ReloadProfilesForWeb()
    {
        // Clearing the selection and setting Loading makes GetView return Setup until a profile is
        // selected and Loading is cleared again.
        Loading = true;
        SelectedProfile = null;
        Profiles = FetchAllProfiles();
    }

    public void AcceptUserApproval()
    {
        _settingsManager.HasUserApproval = true;
        Log.Info("User approval accepted.");
    }

    public void SetProfile(string profileId)
    {
        // Looks only in the cached Profiles; an unknown id finds null, which clears both the
        // selection and the stored setting.
        SetProfile(Profiles.Find(profile => profile.ExtractedId == profileId));
    }

    public void SetProfile(Profile? profile)
    {
        SelectedProfile = profile;
        // Persists the selected id in settings; a null profile clears the stored value.
        _settingsManager.Profile = profile?.ExtractedId;
    }

    public void RemoveProfile(Profile profile)
    {
        _secureStorage.RemoveProfile(profile.ExtractedId);
        // Storage removal is by id, but the cache is filtered by Equals and replaced with a new
        // list.
        Profiles = Profiles.Where(existing => !existing.Equals(profile)).ToList();
        // When the removed profile was selected, the first remaining profile becomes selected, or
        // nothing if the list is now empty.
        if (profile.Equals(SelectedProfile))
        {
            SetProfile(Profiles.FirstOrDefault());
        }

        Log.Info($"Removed {profile.ToLogString()}.");
    }

    public void UpdateIdentityProvider(IdentityProvider provider)
    {
        // Does nothing without a selected profile; otherwise the provider update is written
        // straight back to storage.
        if (SelectedProfile == null) return;

        SelectedProfile.UpdateIdentityProvider(provider);
        _secureStorage.StoreProfile(SelectedProfile.ExtractedId, SelectedProfile.ToJson());
    }

    public void ClearRememberMe()
    {
        // Acts only when the provider implements IRememberMe and the flag is currently set. It
        // clears the flag and persists the change through UpdateIdentityProvider.
        if (SelectedProfile?.IdentityProvider is IRememberMe { RememberMe: true } rememberMe)
        {
            rememberMe.RememberMe = false;
            UpdateIdentityProvider(SelectedProfile.IdentityProvider);
        }
    }

    public void StoreProfileConfiguration(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<ProfileContract> profiles)
    {
        _secureStorage.StoreProfileConfiguration(configuringCollectiveIdentifier.ToJson(), profiles.ToJson());
    }

    public List<(ConfiguringCollectiveIdentifier, List<ProfileContract>)> GetAndDeleteProfileConfigurations()
    {
        // Reading deletes the stored entries, so a second call returns nothing new. Data that
        // deserializes to null becomes an empty list, and the identifier is asserted non-null.
        return _secureStorage.GetAndDeleteProfileConfigurations()
            .Select(configuration => (configuration.configuringCollectiveIdentifier.ToObject<ConfiguringCollectiveIdentifier>()!,
                configuration.data.ToObject<List<ProfileContract>>() ?? new List<ProfileContract>()))
            .ToList();
    }

    /// <summary>
    /// Discards stored configurations by reading them and dropping the result.
    /// </summary>
    public void DeleteProfileConfigurations() => GetAndDeleteProfileConfigurations();

    public void RemoveConfiguringCollectiveForCaFingerprint(string caFingerprint)
    {
        // The comparison ignores case. Stored profiles are rewritten in this first pass; the
        // cached Profiles are changed only in memory in the second pass.
        foreach (var profile in FetchAllProfiles().Where(profile => string.Equals(profile.ConfiguringCollective, caFingerprint, StringComparison.InvariantCultureIgnoreCase)))
        {
            profile.ConfiguringCollective = null;
            _secureStorage.StoreProfile(profile.ExtractedId, profile.ToJson());
        }

        Profiles.Where(profile => string.Equals(profile.ConfiguringCollective, caFingerprint, StringComparison.InvariantCultureIgnoreCase)).ToList()
            .ForEach(profile => profile.ConfiguringCollective = null);
    }

    public void MigrateProfilesCaFingerprints(string currentCaFingerprint, string newCaFingerprint)
    {
        // Same two-pass pattern as above: profiles whose CA fingerprint matches the current one
        // (ignoring case) are rewritten in storage, then the cached entries are updated in memory.
        foreach (var profile in FetchAllProfiles().Where(profile => string.Equals(profile.CaFingerprint, currentCaFingerprint, StringComparison.InvariantCultureIgnoreCase)))
        {
            profile.CaFingerprint = newCaFingerprint;
            _secureStorage.StoreProfile(profile.ExtractedId, profile.ToJson());
        }

        Profiles.Where(profile => string.Equals(profile.CaFingerprint, currentCaFingerprint, StringComparison.InvariantCultureIgnoreCase)).ToList()
            .ForEach(profile => profile.CaFingerprint = newCaFingerprint);
    }
}
