/*
 * Settings contract whose JSON property names match the member names. Many members have default
 * bodies: getters return false or null and setters discard the value. An implementation therefore
 * stores only what it overrides, and the rest reads as off or unset.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App.Interfaces;

public interface ISettingsManager {
    [JsonPropertyName("TimeoutSettings")] TimeoutSettings TimeoutSettings { get; }
    [JsonPropertyName("ScriptsPath")] string? ScriptsPath { get; }
    /// <summary>
    /// Defaults to false unless an implementation overrides it.
    /// </summary>
    [JsonPropertyName("IsWeb")] bool IsWeb => false;

    [JsonPropertyName("IsService")] bool IsService => false;
    [JsonPropertyName("AutoStart")] bool AutoStart { get; set; }
    [JsonPropertyName("AutoSaml")] bool AutoSaml { get; set; }
    [JsonPropertyName("DefaultRememberMe")] bool DefaultRememberMe => false;
    [JsonPropertyName("HasPendingVersionUpdate")] bool HasPendingVersionUpdate { get; set; }
    [JsonPropertyName("HasUserApproval")] bool HasUserApproval { get; set; }
    /// <summary>
    /// A default getter always returns null and a default setter drops the value, so writes through
    /// the interface are lost unless overridden.
    /// </summary>
    [JsonPropertyName("DefaultProfiles")] List<string>? DefaultProfiles { get => null; set {} }
    [JsonPropertyName("Profile")] string? Profile { get; set; }
    [JsonPropertyName("KeepCredentials")] bool KeepCredentials { get => false; set {} }
    [JsonPropertyName("PinCaching")] bool PinCaching { get => false; set {} }
    /// <summary>
    /// Members without JsonPropertyName still get names from their member names.
    /// </summary>
    bool AreScriptsDisabled => false;
    string? PreferredAuthenticationCertificateName => null;
    [JsonPropertyName("ManagedAppConfig")] string? ManagedAppConfig { get => null; set {}}
    [JsonPropertyName("UiControllerSettings")] UiControllerSettingsContract? UiControllerSettings { get => null; set {} }
    [JsonPropertyName("ControllerUrl")] Uri? ControllerUrl { get; set; }

    [JsonPropertyName("ProfilesControlledByAdminCollectives")]
    IReadOnlyList<string>? ProfilesControlledByAdminCollectives { get; set; }

    bool NoIntroMessage { get => false; set {} }
    bool ProtectionProfileMode => false;

    void Wipe();
}
