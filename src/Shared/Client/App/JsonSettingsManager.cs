using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.App.Interfaces;

namespace Shared.Client.App;

public class JsonSettingsManager : ISettingsManager
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private string _path;
    private bool _autoStart;
    private bool _autoSaml;
    private bool _hasPendingVersionUpdate;
    private bool _hasUserApproval;
    private string? _profile;
    private bool _keepCredentials;
    private bool _pinCaching;
    private Uri? _controllerUrl;
    private IReadOnlyList<string>? _profilesControlledByAdminCollectives;
    private string? _preferredAuthenticationCertificateName;
    private bool _noIntroMessage;
    private List<string>? _defaultProfiles;

    public static JsonSettingsManager Load(string dataFolder)
    {
        var path = Path.Combine(dataFolder, "settings.json");
        var settings = File.Exists(path) ? JsonSerializer.Deserialize<JsonSettingsManager>(File.ReadAllText(path))! : new JsonSettingsManager();
        settings._path = path;
        settings.ScriptsPath ??= Path.Combine(dataFolder, "scripts");
        settings.Save();
        return settings;
    }

    [JsonPropertyName("TimeoutSettings")]
    public TimeoutSettings TimeoutSettings { get; init; } = new()
    {
        ConnectionTimeout = 10, LogicTimeout = 100, ConnectingStatusTimeout = 30, RunScriptTimeout = 30000
    };

    [JsonPropertyName("ScriptsPath")] public string? ScriptsPath { get; set; }
    [JsonPropertyName("VpndPort")] public int VpndPort { get; init; } = 5600;
    [JsonPropertyName("ServicePort")] public int ServicePort { get; init; } = 5700;
    [JsonPropertyName("UiPort")] public int UiPort { get; init; } = 5800;
    [JsonIgnore] public bool IsService { get; set; }

    [JsonPropertyName("AutoStart")] public bool AutoStart { get => _autoStart; set => Set(ref _autoStart, value); }
    [JsonPropertyName("AutoSaml")] public bool AutoSaml { get => _autoSaml; set => Set(ref _autoSaml, value); }
    [JsonPropertyName("HasPendingVersionUpdate")] public bool HasPendingVersionUpdate { get => _hasPendingVersionUpdate; set => Set(ref _hasPendingVersionUpdate, value); }
    [JsonPropertyName("HasUserApproval")] public bool HasUserApproval { get => _hasUserApproval; set => Set(ref _hasUserApproval, value); }
    [JsonPropertyName("Profile")] public string? Profile { get => _profile; set => Set(ref _profile, value); }
    [JsonPropertyName("KeepCredentials")] public bool KeepCredentials { get => _keepCredentials; set => Set(ref _keepCredentials, value); }
    [JsonPropertyName("PinCaching")] public bool PinCaching { get => _pinCaching; set => Set(ref _pinCaching, value); }
    [JsonPropertyName("ControllerUrl")] public Uri? ControllerUrl { get => _controllerUrl; set => Set(ref _controllerUrl, value); }
    [JsonPropertyName("NoIntroMessage")] public bool NoIntroMessage { get => _noIntroMessage; set => Set(ref _noIntroMessage, value); }
    [JsonPropertyName("DefaultProfiles")] public List<string>? DefaultProfiles { get => _defaultProfiles; set => Set(ref _defaultProfiles, value); }

    [JsonPropertyName("ProfilesControlledByAdminCollectives")]
    public IReadOnlyList<string>? ProfilesControlledByAdminCollectives
    {
        get => _profilesControlledByAdminCollectives ?? [];
        set => Set(ref _profilesControlledByAdminCollectives, value);
    }

    [JsonPropertyName("PreferredAuthenticationCertificateName")]
    public string? PreferredAuthenticationCertificateName
    {
        get => _preferredAuthenticationCertificateName;
        set => Set(ref _preferredAuthenticationCertificateName, value);
    }

    public void Reload()
    {
        var stored = Load(Path.GetDirectoryName(_path)!);
        _controllerUrl = stored.ControllerUrl;
        _preferredAuthenticationCertificateName = stored.PreferredAuthenticationCertificateName;
        _profilesControlledByAdminCollectives = stored.ProfilesControlledByAdminCollectives;
    }

    public void Wipe()
    {
        _autoStart = _autoSaml = _hasPendingVersionUpdate = _hasUserApproval = _keepCredentials = _pinCaching = false;
        _profile = _preferredAuthenticationCertificateName = null;
        _controllerUrl = null;
        _profilesControlledByAdminCollectives = null;
        Save();
    }

    private void Set<T>(ref T field, T value)
    {
        field = value;
        Save();
    }

    private void Save()
    {
        if (_path == null) return;
        lock (Options)
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(this, Options));
        }
    }
}
