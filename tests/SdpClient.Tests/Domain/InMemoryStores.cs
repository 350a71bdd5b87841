/*
 * In-memory versions of the settings and secure-storage interfaces, so code under test can store
 * and reload profiles, certificates and credentials without the platform store. Secure storage
 * keeps profiles in one dictionary and every other value in a second one, keyed by a kind prefix
 * such as "ca:" or "cred:" plus the given id. Missing values come back as null rather than
 * throwing, except LoadProfile, which indexes the dictionary directly.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace SdpClient.Tests.Domain;

public class InMemorySettingsManager : ISettingsManager
{
    /// <summary>
    /// Init-only, so a test sets timeouts in the object initializer, as the device script test
    /// does.
    /// </summary>
    public TimeoutSettings TimeoutSettings { get; init; } = new();
    public string? ScriptsPath { get; init; }
    public bool AutoStart { get; set; }
    public bool AutoSaml { get; set; }
    public bool HasPendingVersionUpdate { get; set; }
    public bool HasUserApproval { get; set; }
    public string? Profile { get; set; }
    public Uri? ControllerUrl { get; set; }
    public IReadOnlyList<string>? ProfilesControlledByAdminCollectives { get; set; }
    /// <summary>
    /// Wipe clears only the selected profile; every other setting keeps its value.
    /// </summary>
    public void Wipe() => Profile = null;
}

public class InMemorySecureStorage : ISecureStorage
{
    private readonly Dictionary<string, string> _profiles = new();
    private readonly Dictionary<string, string> _values = new();

    public event Action? OnReload;
    /// <summary>
    /// Username and password are joined by a newline, e.g. "alice\nsecret", and FetchCredentials
    /// splits on it again.
    /// </summary>
    public void StoreCredentials(Credentials credentials, string profileId) => _values["cred:" + profileId] = credentials.Username + "\n" + credentials.Password;
    /// <summary>
    /// A missing entry returns null despite the non-nullable return type.
    /// </summary>
    public Credentials FetchCredentials(string profileId) => _values.TryGetValue("cred:" + profileId, out var c) ? new Credentials(c.Split('\n')[0], c.Split('\n')[1]) : null!;
    public void RemoveCredentials(string profileId) => _values.Remove("cred:" + profileId);
    public string FetchOidcRefreshToken(string id) => _values.GetValueOrDefault("oidc:" + id)!;
    public void StoreOidcRefreshToken(string id, string data) => _values["oidc:" + id] = data;
    public void RemoveOidcRefreshToken(string id) => _values.Remove("oidc:" + id);
    public void StoreOnBoardingCookie(string key, string value) => _values["cookie:" + key] = value;
    public string FetchOnBoardingCookie(string key) => _values.GetValueOrDefault("cookie:" + key)!;
    public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate) => _values["ca:" + hostname] = base64EncodedCaCertificate;
    public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) => _values["nextca:" + hostname] = base64EncodedCaCertificate;
    public string FetchNextCaCertificate(string hostname) => _values.GetValueOrDefault("nextca:" + hostname)!;
    /// <summary>
    /// useSystemStore is ignored; only the stored entry is consulted.
    /// </summary>
    public string? FetchCaCertificate(string hostname, bool useSystemStore) => _values.GetValueOrDefault("ca:" + hostname);
    /// <summary>
    /// Copies the next-CA entry into the CA entry; both prefixes are ignored and the next-CA entry
    /// stays in place.
    /// </summary>
    public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix) => StoreCaCertificate(hostname, FetchNextCaCertificate(hostname));
    public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) => _values["cert:" + distinguishedName] = base64EncodedPkcs12;
    public string? FetchClientCertificate(string distinguishedName) => _values.GetValueOrDefault("cert:" + distinguishedName);
    public void RemoveClientCertificate(string distinguishedName) => _values.Remove("cert:" + distinguishedName);
    public List<string> FetchProfileIds() => _profiles.Keys.ToList();
    public void StoreProfile(string id, string data) => _profiles[id] = data;
    /// <summary>
    /// An unknown id throws KeyNotFoundException.
    /// </summary>
    public string LoadProfile(string id) => _profiles[id];
    public void RemoveProfile(string id) => _profiles.Remove(id);
    public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data) => _values["config:" + configuringCollectiveIdentifier] = data;
    /// <summary>
    /// Always returns an empty sequence, so stored profile configurations are never read back.
    /// </summary>
    public IEnumerable<(string configuringCollectiveIdentifier, string data)> GetAndDeleteProfileConfigurations() => [];
    /// <summary>
    /// Clears both dictionaries before raising OnReload, so listeners reload from empty storage.
    /// </summary>
    public void Wipe() { _profiles.Clear(); _values.Clear(); OnReload?.Invoke(); }
}
