/*
 * Builds a profile configuration from a ProfileContract and a priority, taking the fallback name,
 * CA fingerprint, identity provider name and SPA setting from what UrlFormatter extracts while
 * validating the URL. ExtractedId is computed through Profile.CreateId, so IsSameProfileAs matches
 * a Profile by controller authority and provider name.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Url;

namespace Shared.Client.Logic.Components.Profiles;

public class ProfileConfiguration
{
    public string Name { get; }
    public ControllerUrl ControllerUrl { get; }
    public string CaFingerprint { get; }
    public string IdentityProviderName { get; }
    public int Priority { get; }
    public ProfileGrouping? Grouping { get; }
    public string ExtractedId => Profile.CreateId(ControllerUrl, IdentityProviderName);

    public ProfileConfiguration(ProfileContract profile, int priority)
    {
        var url = UrlFormatter.ValidateControllerUrl(profile.Url, null, out var urlConfig);
        Name = profile.Name ?? urlConfig.ProfileName;
        ControllerUrl = new ControllerUrl(url, urlConfig.Spa);
        CaFingerprint = urlConfig.CaFingerprint;
        IdentityProviderName = urlConfig.IdentityProviderName;
        Priority = priority;
        // A grouping exists only when a group id is present; a missing group name falls back to
        // the resolved profile name.
        Grouping = profile.GroupId == null ? null : new ProfileGrouping { GroupId = profile.GroupId, GroupName = profile.GroupName ?? Name };
    }

    public bool IsSameProfileAs(Profile profile)
    {
        return ExtractedId == profile.ExtractedId;
    }

    public string ToLogString()
    {
        return $"profile configuration '{Name}' ({ExtractedId})";
    }
}
