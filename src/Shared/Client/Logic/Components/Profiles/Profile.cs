/*
 * A profile ties a controller URL and identity provider to a name, CA fingerprint, priority,
 * configuring collective and grouping, yet Equals and GetHashCode compare only ExtractedId, so
 * renaming or reprioritising never alters identity. The id is either restored as given or derived
 * from the URL authority and provider name. Profiles come from JSON through CreateFromJson or from
 * a ProfileConfiguration, and CreateOutgoingContract exports them as metadata.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Profiles;

public class Profile
{
    /// <summary>
    /// Assigned only in the constructor; hashing depends on it, so it must not change.
    /// </summary>
    public string ExtractedId { get; }
    public string Name { get; set; }
    public ControllerUrl ControllerUrl { get; }
    public string CaFingerprint { get; set; }
    public IdentityProvider IdentityProvider { get; private set; }
    public int Priority { get; set; }
    public string? ConfiguringCollective { get; set; }
    public ProfileGrouping? Grouping { get; set; }

    [JsonConstructor]
    public Profile(string name, ControllerUrl controllerUrl, string caFingerprint, IdentityProvider identityProvider, int priority, string? configuringCollective, string? extractedId, ProfileGrouping? grouping)
    {
        // Null-checks the nested Url and Name too, so a ControllerUrl whose Url is null throws
        // ArgumentNullException naming controllerUrl.
        ArgumentNullException.ThrowIfNull(controllerUrl?.Url, nameof(controllerUrl));
        ArgumentNullException.ThrowIfNull(identityProvider?.Name, nameof(identityProvider));
        Name = name;
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProvider = identityProvider;
        Priority = priority;
        ConfiguringCollective = configuringCollective;
        ExtractedId = extractedId ?? CreateId(controllerUrl, identityProvider.Name);
        Grouping = grouping;
    }

    /// <summary>
    /// Passes configuration.ExtractedId, which is never null, so the id comes from the
    /// configuration's provider name rather than identityProvider.Name.
    /// </summary>
    public Profile(ProfileConfiguration configuration, IdentityProvider identityProvider, string configuringCollective)
        : this(configuration.Name, configuration.ControllerUrl, configuration.CaFingerprint, identityProvider, configuration.Priority, configuringCollective, configuration.ExtractedId, configuration.Grouping)
    {
    }

    public static string CreateId(ControllerUrl controllerUrl, string identityProviderName)
    {
        // Uri.Authority omits a default port, so host H on the default port with provider "Ldap"
        // gives "h-ldap", while port 8443 gives "h:8443-ldap".
        return $"{controllerUrl.Url.Authority}-{identityProviderName}".ToLowerInvariant();
    }

    public static Profile CreateFromJson(string json)
    {
        try
        {
            return Serializer.ToObject<Profile>(json) ?? throw new ArgumentNullException(nameof(json));
        }
        catch (JsonException e)
        {
            throw new FormatException(e.Message, e);
        }
    }

    /// <summary>
    /// ExtractedId stays as it was, so the profile keeps its identity even if the new provider has
    /// another name.
    /// </summary>
    public void UpdateIdentityProvider(IdentityProvider identityProvider)
    {
        IdentityProvider = identityProvider;
    }

    /// <summary>
    /// The group name takes precedence over the profile name, and a non-empty ConfiguringCollective
    /// marks the profile as configured by admin.
    /// </summary>
    public ProfileMetaDataContract CreateOutgoingContract()
    {
        return new ProfileMetaDataContract
        {
            Id = ExtractedId,
            Name = Grouping?.GroupName ?? Name,
            Server = ControllerUrl.Url.Host,
            Idp = IdentityProvider.Name,
            ConfiguredByAdmin = !string.IsNullOrEmpty(ConfiguringCollective)
        };
    }

    public string ToLogString()
    {
        return $"profile '{Name}' ({ExtractedId})";
    }

    public override bool Equals(object? obj)
    {
        return obj is Profile other && ExtractedId == other.ExtractedId;
    }

    public override int GetHashCode()
    {
        return ExtractedId.GetHashCode();
    }
}
