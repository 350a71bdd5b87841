/*
 * Works out how a client's locally stored profiles line up with the profile list a configuring
 * collective sends. The selectors sort profiles into new, to-be-updated, user-added and removed
 * sets. Each selector that takes a configured list runs it through EnsureValid before matching.
 * The two-list selectors also drop incomplete local profiles with GetValidCurrentProfiles.
 * Configured and current profiles are paired by IsSameProfileAs or by ExtractedId. Other helpers
 * parse stored JSON without throwing on bad input, renumber priorities, and give a new profile a
 * unique display or group name.
 */
using System.Collections.Immutable;
using Shared.Client;
using Shared.Client.Logic.Components.Profiles;
using Shared.Debug;

namespace Shared.Extensions;

public static class ProfileExtensions
{
    /// <summary>
    /// Returns the configured entries that match no valid current profile. A null current list
    /// returns the configured list as is, with no validation.
    /// </summary>
    public static IEnumerable<ProfileConfiguration> SelectNewProfiles(this List<ProfileConfiguration> configuredProfiles, List<Profile> currentProfiles)
    {
        if (currentProfiles == null) return configuredProfiles;

        configuredProfiles.EnsureValid();

        var cleanedCurrentProfiles = GetValidCurrentProfiles(currentProfiles);

        return configuredProfiles
            .Where(configuredProfile =>
                !cleanedCurrentProfiles.Any(configuredProfile.IsSameProfileAs));
    }

    /// <summary>
    /// Pairs configured and current profiles by ExtractedId. It keeps pairs where the current
    /// profile belongs to this collective and differs from its configuration. Each kept pair
    /// becomes a new Profile from the configuration, with the current IdentityProvider carried
    /// over.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesToBeUpdated(this List<ProfileConfiguration> configuredProfiles, List<Profile> currentProfiles, string configuringCollectiveCaFingerprint)
    {
        if (string.IsNullOrEmpty(configuringCollectiveCaFingerprint))
            throw new ArgumentNullException(nameof(configuringCollectiveCaFingerprint), "No configuring collective identifier. Please contact support.");

        if (configuredProfiles == null || currentProfiles == null) return new List<Profile>();

        configuredProfiles.EnsureValid();

        var cleanedCurrentProfiles = GetValidCurrentProfiles(currentProfiles);

        return configuredProfiles
            .Join(cleanedCurrentProfiles, x => x.ExtractedId, y => y.ExtractedId,
                (configuredProfile, currentProfile) => (configuredProfile, currentProfile))
            .Where(x => x.currentProfile.OwnedByCurrentCollective(configuringCollectiveCaFingerprint))
            .Where(x => x.currentProfile.SessionNeedsReload(x.configuredProfile, configuringCollectiveCaFingerprint))
            .Select(x => new Profile(x.configuredProfile, x.currentProfile.IdentityProvider, configuringCollectiveCaFingerprint));
    }

    /// <summary>
    /// Finds profiles the user added by hand, meaning they have no ConfiguringCollective. A profile
    /// matches the collective by CA fingerprint, ignoring case, or by controller URL host.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesAddedByUser(this IEnumerable<Profile> currentProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        if (configuringCollectiveIdentifier == null)
            throw new ArgumentNullException(nameof(configuringCollectiveIdentifier), "No controller identifier. Please contact support.");
        if (configuringCollectiveIdentifier.UrlHost == null)
            throw new ArgumentNullException(nameof(configuringCollectiveIdentifier.UrlHost), "No controller URL. Please contact support.");
        if (configuringCollectiveIdentifier.CaFingerprint == null)
            throw new ArgumentNullException(nameof(configuringCollectiveIdentifier.CaFingerprint), "No configuring collective identifier. Please contact support.");

        return currentProfiles.Where(currentProfile => string.IsNullOrEmpty(currentProfile.ConfiguringCollective)
                                                          && (string.Equals(configuringCollectiveIdentifier.CaFingerprint, currentProfile.CaFingerprint, StringComparison.InvariantCultureIgnoreCase)
                                                              || configuringCollectiveIdentifier.UrlHost.Equals(currentProfile.ControllerUrl.Url.Host)));
    }

    /// <summary>
    /// Returns profiles owned by this collective that are absent from the configuration. When the
    /// configured list is null, every owned profile counts as removed.
    /// </summary>
    public static IEnumerable<Profile> SelectRemovedProfiles(this IEnumerable<Profile> currentProfiles, List<ProfileConfiguration> configuredProfiles, string configuringCollectiveCaFingerprint)
    {
        if (string.IsNullOrEmpty(configuringCollectiveCaFingerprint))
            throw new ArgumentNullException(nameof(configuringCollectiveCaFingerprint), "No configuring collective identifier. Please contact support.");

        if (configuredProfiles == null)
            return currentProfiles
                .Where(currentProfile => string.Equals(currentProfile.ConfiguringCollective, configuringCollectiveCaFingerprint, StringComparison.InvariantCultureIgnoreCase));

        configuredProfiles.EnsureValid();

        return currentProfiles
            .Where(currentProfile => string.Equals(currentProfile.ConfiguringCollective, configuringCollectiveCaFingerprint, StringComparison.InvariantCultureIgnoreCase))
            .Where(currentProfile => !configuredProfiles.Any(configuredProfile => configuredProfile.IsSameProfileAs(currentProfile)));
    }

    public static List<ProfileConfiguration> ToProfileConfigurations(this IEnumerable<Client.Logic.Components.Controller.Contracts.ProfileContract> profiles)
    {
        // Priorities are numbered by position from 1, so the first contract gets 1.
        return profiles.Select((profile, index) => new ProfileConfiguration(profile, index + 1)).ToList();
    }

    public static List<Profile> ToProfilesSafe(this IEnumerable<string> profileJsons)
    {
        // Blank or unparseable JSON entries become null and are dropped, so the result can be
        // shorter than the input.
        return profileJsons.Select(ToProfileSafe).Where(s => s != null).ToList();
    }

    public static Profile ToProfileSafe(this string profileJson)
    {
        return string.IsNullOrWhiteSpace(profileJson) ? null : ParseJsonSafe(profileJson, Profile.CreateFromJson);
    }

    public static bool SessionNeedsReload(this Profile current, Profile incoming)
    {
        // A stored profile with no Spa always reloads, before any field comparison.
        if (current.ControllerUrl.Spa == null)
        {
            Log.Info("Updating profile spa key.");
            return true;
        }

        var sameName = current.Name == incoming.Name;
        var sameControllerUrl = current.ControllerUrl.Url.Equals(incoming.ControllerUrl.Url);
        var sameSpa = current.ControllerUrl.Spa!.Equals(incoming.ControllerUrl.Spa);
        var sameIdentityProvider = current.IdentityProvider.Name == incoming.IdentityProvider.Name;

        return !(sameName && sameControllerUrl && sameSpa && sameIdentityProvider);
    }

    public static void RenameIfExists(this Profile newProfile, ICollection<Profile> existingProfiles)
    {
        // Other profiles count by their group name when grouped, otherwise by their own name. The
        // profile itself is excluded so it never clashes with its own name.
        var existingNames = existingProfiles.Where(x => !x.Equals(newProfile))
            .Select(x => x.Grouping?.GroupName ?? x.Name)
            .ToHashSet();

        if (newProfile.Grouping != null)
        {
            var existingGroup = existingProfiles.FirstOrDefault(x => !x.Equals(newProfile) && x.Grouping?.GroupId == newProfile.Grouping.GroupId);
            // A group already present elsewhere keeps that group's existing name instead of being
            // renamed.
            if (existingGroup != null)
            {
                newProfile.Grouping.GroupName = existingGroup.Grouping.GroupName;
                return;
            }

            newProfile.Grouping.GroupName = RenameIfExists(newProfile.Grouping.GroupName, existingNames);
        }
        else
        {
            newProfile.Name = RenameIfExists(newProfile.Name, existingNames);
        }
    }

    /// <summary>
    /// Adds or bumps a numeric suffix until the name is unused. For example, "Work" with "Work" and
    /// "Work-1" taken goes to "Work-1", then "Work-2". Recursion stops once tryNumber exceeds the
    /// count of existing names.
    /// </summary>
    private static string RenameIfExists(string name, ICollection<string> existingNames, int tryNumber = 0)
    {
        if (!existingNames.Any(existingName => existingName == name) || tryNumber > existingNames.Count) return name;

        name = tryNumber != 0
            ? name[..^tryNumber.ToString().Length] + $"{tryNumber + 1}"
            : name + "-1";

        return RenameIfExists(name, existingNames, tryNumber + 1);
    }

    private static void EnsureValid(this List<ProfileConfiguration> configuredProfiles)
    {
        if (configuredProfiles == null)
            throw new ArgumentNullException(nameof(configuredProfiles), "Profile configuration missing profiles. Please contact support.");

        // Each priority may appear only once.
        if (configuredProfiles.GroupBy(x => x.Priority).Any(x => x.Count() > 1))
            throw new ArgumentException("Multiple profiles with same priority. Please contact support.");

        // Collects the names of every member of each ExtractedId group with more than one entry,
        // so the error lists all the clashing profiles.
        var duplicateNames = configuredProfiles
            .GroupBy(x => x.ExtractedId)
            .Where(x => x.Count() > 1)
            .SelectMany(x => x.ToImmutableList())
            .Select(x => x.Name)
            .ToList();

        if (duplicateNames.Any())
            throw new ArgumentException($"Profile(s) ({string.Join(", ", duplicateNames)}) defined multiple times.");

        foreach (var configuredProfile in configuredProfiles)
        {
            var missingProperties = new List<string>();

            if (string.IsNullOrEmpty(configuredProfile.Name)) missingProperties.Add(nameof(configuredProfile.Name));
            if (string.IsNullOrEmpty(configuredProfile.CaFingerprint)) missingProperties.Add(nameof(configuredProfile.CaFingerprint));

            // Spa and its key and name are checked only when ControllerUrl exists.
            if (configuredProfile.ControllerUrl == null) missingProperties.Add(nameof(configuredProfile.ControllerUrl));
            else if (configuredProfile.ControllerUrl.Spa == null) missingProperties.Add(nameof(configuredProfile.ControllerUrl.Spa));
            else
            {
                if (string.IsNullOrEmpty(configuredProfile.ControllerUrl.Spa.Key)) missingProperties.Add("Spa key");
                if (string.IsNullOrEmpty(configuredProfile.ControllerUrl.Spa.Name)) missingProperties.Add("Spa name");
            }

            if (string.IsNullOrEmpty(configuredProfile.IdentityProviderName)) missingProperties.Add(nameof(configuredProfile.IdentityProviderName));

            // The joined list of missing property names is passed as the parameter name of the
            // exception.
            if (missingProperties.Any()) throw new ArgumentNullException(string.Join(", ", missingProperties), $"Profile {configuredProfile.Name} ({configuredProfile.ExtractedId}) configuration missing properties.");
        }
    }

    private static List<Profile> GetValidCurrentProfiles(IEnumerable<Profile> currentProfiles)
    {
        // Drops profiles without an identity provider name or controller URL. The comparisons
        // later dereference these fields.
        return currentProfiles
            .Where(currentProfile => currentProfile.IdentityProvider?.Name != null && currentProfile.ControllerUrl != null)
            .ToList();
    }

    private static bool SessionNeedsReload(this Profile currentProfile, ProfileConfiguration configuredProfile, string configuringCollectiveCaFingerprint)
    {
        // Profiles with no ConfiguringCollective are never reloaded by this path.
        if (currentProfile.ConfiguringCollective == null) return false;

        var sameConfiguringCollective = string.Equals(currentProfile.ConfiguringCollective, configuringCollectiveCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        var sameCaFingerprint = string.Equals(currentProfile.CaFingerprint, configuredProfile.CaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        var sameConfiguredPriority = currentProfile.Priority == configuredProfile.Priority;
        // A name with a "-N" suffix, as RenameIfExists produces, still counts as matching the
        // configured name.
        var sameConfiguredName = currentProfile.Name == configuredProfile.Name
                                 || System.Text.RegularExpressions.Regex.IsMatch(currentProfile.Name, "^" + System.Text.RegularExpressions.Regex.Escape(configuredProfile.Name) + "-[0-9]+$");
        var sameSpa = currentProfile.ControllerUrl.Spa?.Equals(configuredProfile.ControllerUrl.Spa) == true;
        var sameGrouping = currentProfile.Grouping == configuredProfile.Grouping;

        return !(sameConfiguringCollective && sameCaFingerprint && sameConfiguredPriority && sameConfiguredName && sameSpa && sameGrouping);
    }

    private static bool OwnedByCurrentCollective(this Profile currentProfile, string configuringCollectiveCaFingerprint)
    {
        // A profile is owned when either its ConfiguringCollective or its CaFingerprint equals the
        // fingerprint, ignoring case.
        return string.Equals(currentProfile.ConfiguringCollective, configuringCollectiveCaFingerprint, StringComparison.InvariantCultureIgnoreCase)
               || string.Equals(currentProfile.CaFingerprint, configuringCollectiveCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
    }

    private static T ParseJsonSafe<T>(string json, Func<string, T> jsonParser)
    {
        try
        {
            return jsonParser.Invoke(json);
        }
        catch (Exception exception) when (exception is ArgumentNullException or Client.Logic.Exceptions.ErrorMessageException or FormatException or NotSupportedException or Client.Url.UrlException)
        {
            Log.Warn("Failed to deserialize object: " + exception.Message + ". Disregarding.");
            // Logs only the JSON length, not its content.
            Log.Debug("Profile JSON length: " + json.Length);
            return default;
        }
    }
}
