using System.Security.Cryptography;
using System.Text.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Stratus.WebClient.Shared;

namespace Shared.Client.App;

/// <summary>
/// Key-value store held in memory and written encrypted to secure-storage.json beside a key file.
/// Every mutation rewrites the whole file under a lock on _values. Reads come only from memory, so
/// edits made to the file from outside are not seen.
/// </summary>
public class FileSecureStorage : ISecureStorage
{
    private const string CredentialsPrefix = "credentials/";
    private const string OidcPrefix = "oidc/";
    private const string OnBoardingPrefix = "onboarding/";
    private const string CaPrefix = "ca/";
    private const string NextCaPrefix = "next-ca/";
    private const string ClientCertificatePrefix = "client-certificate/";
    /// <summary>
    /// Nested inside ClientCertificatePrefix, so a client certificate whose distinguished name
    /// starts with "authentication/" is also returned by FetchAuthenticationCertificates.
    /// </summary>
    private const string AuthenticationCertificatePrefix = ClientCertificatePrefix + "authentication/";
    private const string ProfilePrefix = "profile/";
    private const string ProfileConfigurationPrefix = "profile-configuration/";

    private readonly string _path;
    private readonly List<string> _keys;
    private readonly Dictionary<string, string> _values;

    public FileSecureStorage(string dataFolder)
    {
        _path = Path.Combine(dataFolder, "secure-storage.json");
        var keyPath = Path.Combine(dataFolder, "secure-storage.key");
        // The first run writes a random 256-bit key as base64 text. On non-Windows systems the key
        // file is then limited to owner read and write.
        if (!File.Exists(keyPath))
        {
            File.WriteAllText(keyPath, Convert.ToBase64String(Cryptography.Crypto.Generate256BitsOfRandomEntropy()));
            if (!System.OperatingSystem.IsWindows()) File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        _keys = new List<string> { File.ReadAllText(keyPath) };
        // With no storage file the store starts empty; a null result from DecryptBlob also yields
        // an empty store.
        var blob = File.Exists(_path) ? JsonSerializer.Deserialize<EncryptedStorage>(File.ReadAllText(_path))!.DecryptBlob(_keys) : null;
        _values = blob == null ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(blob)!;
    }

    public event Action OnReload;

    /// <summary>
    /// Stored as a two-element JSON array, username then password. FetchCredentials reads them back
    /// in that order.
    /// </summary>
    public void StoreCredentials(Credentials credentials, string profileId) =>
        Store(CredentialsPrefix + profileId, JsonSerializer.Serialize(new[] { credentials.Username, credentials.Password }));

    public Credentials FetchCredentials(string profileId)
    {
        var stored = Fetch(CredentialsPrefix + profileId);
        // Null when nothing is stored for this profile.
        if (stored == null) return null;
        var parts = JsonSerializer.Deserialize<string[]>(stored)!;
        return new Credentials(parts[0], parts[1]);
    }

    public void RemoveCredentials(string profileId) => Remove(CredentialsPrefix + profileId);
    public string FetchOidcRefreshToken(string id) => Fetch(OidcPrefix + id);
    public void StoreOidcRefreshToken(string id, string data) => Store(OidcPrefix + id, data);
    public void RemoveOidcRefreshToken(string id) => Remove(OidcPrefix + id);
    public void StoreOnBoardingCookie(string key, string value) => Store(OnBoardingPrefix + key, value);
    public string FetchOnBoardingCookie(string key) => Fetch(OnBoardingPrefix + key);
    public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate) => Store(CaPrefix + hostname, base64EncodedCaCertificate);
    public void RemoveCaCertificate(string hostname) => Remove(CaPrefix + hostname);
    public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) => Store(NextCaPrefix + hostname, base64EncodedCaCertificate);
    public string FetchNextCaCertificate(string hostname) => Fetch(NextCaPrefix + hostname);
    public string? FetchCaCertificate(string hostname, bool useSystemStore) => Fetch(CaPrefix + hostname);

    /// <summary>
    /// Promotes the pending CA for the host and moves onboarding keys from one prefix to the other,
    /// all in one save. If no next CA is stored, the indexer throws KeyNotFoundException before
    /// anything changes.
    /// </summary>
    public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
    {
        lock (_values)
        {
            _values[CaPrefix + hostname] = _values[NextCaPrefix + hostname];
            _values.Remove(NextCaPrefix + hostname);
            // The keys are copied to a list because the loop modifies the dictionary. Example:
            // with prefixes "a" and "b", "onboarding/a-x" becomes "onboarding/b-x".
            foreach (var key in _values.Keys.Where(key => key.StartsWith(OnBoardingPrefix + previousOnBoardingPrefix)).ToList())
            {
                _values[OnBoardingPrefix + nextOnBoardingPrefix + key[(OnBoardingPrefix + previousOnBoardingPrefix).Length..]] = _values[key];
                _values.Remove(key);
            }
            Save();
        }
    }

    public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) => Store(ClientCertificatePrefix + distinguishedName, base64EncodedPkcs12);
    public string? FetchClientCertificate(string distinguishedName) => Fetch(ClientCertificatePrefix + distinguishedName);
    public void RemoveClientCertificate(string distinguishedName) => Remove(ClientCertificatePrefix + distinguishedName);

    /// <summary>
    /// Combines certificates held in the store with *.p12 files from a certificates folder next to
    /// the storage file. Any that fail to load are dropped.
    /// </summary>
    public List<SecureCertificate> FetchAuthenticationCertificates()
    {
        var folder = Path.Combine(Path.GetDirectoryName(_path)!, "certificates");
        List<SecureCertificate> certificates;
        // Only the dictionary read is locked; the folder files are read outside the lock.
        lock (_values)
        {
            certificates = _values.Where(entry => entry.Key.StartsWith(AuthenticationCertificatePrefix))
                .Select(entry => ReadCertificate(entry.Key, Convert.FromBase64String(entry.Value))).ToList();
        }
        if (Directory.Exists(folder))
        {
            certificates.AddRange(Directory.GetFiles(folder, "*.p12").Select(path => ReadCertificate(path, File.ReadAllBytes(path))));
        }
        return certificates.Where(certificate => certificate != null).ToList();
    }

    private static SecureCertificate ReadCertificate(string source, byte[] pkcs12)
    {
        try
        {
            // Invalid PKCS#12 data is logged and skipped so it does not fail the whole list. Other
            // exception types still propagate.
            return Pkcs12Certificate.Create(pkcs12);
        }
        catch (CryptographicException e)
        {
            Log.Warn($"Skipping authentication certificate {source}: {e.Message}");
            return null;
        }
    }

    public List<string> FetchProfileIds()
    {
        // Returns ids with the prefix stripped, so "profile/abc" gives "abc". Keys under
        // "profile-configuration/" do not match because the prefix ends in a slash.
        lock (_values) return _values.Keys.Where(key => key.StartsWith(ProfilePrefix)).Select(key => key[ProfilePrefix.Length..]).ToList();
    }

    public void StoreProfile(string id, string data) => Store(ProfilePrefix + id, data);
    public string LoadProfile(string id) => Fetch(ProfilePrefix + id);
    public void RemoveProfile(string id) => Remove(ProfilePrefix + id);
    public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data) => Store(ProfileConfigurationPrefix + configuringCollectiveIdentifier, data);

    public IEnumerable<(string configuringCollectiveIdentifier, string data)> GetAndDeleteProfileConfigurations()
    {
        // Reading and deleting happen under one lock with one save, so each configuration is
        // returned only once. The list is built before the entries are removed.
        lock (_values)
        {
            var configurations = _values.Where(entry => entry.Key.StartsWith(ProfileConfigurationPrefix))
                .Select(entry => (entry.Key[ProfileConfigurationPrefix.Length..], entry.Value)).ToList();
            foreach (var (identifier, _) in configurations) _values.Remove(ProfileConfigurationPrefix + identifier);
            Save();
            return configurations;
        }
    }

    /// <summary>
    /// Empties the store and writes an empty encrypted file; the key file stays in place.
    /// </summary>
    public void Wipe()
    {
        lock (_values)
        {
            _values.Clear();
            Save();
        }
    }

    private string Fetch(string key)
    {
        lock (_values) return _values.GetValueOrDefault(key);
    }

    private void Store(string key, string value)
    {
        lock (_values)
        {
            _values[key] = value;
            Save();
        }
    }

    private void Remove(string key)
    {
        lock (_values)
        {
            // No file write happens when the key was absent.
            if (_values.Remove(key)) Save();
        }
    }

    /// <summary>
    /// Callers hold the lock on _values, so the dictionary cannot change while it is being
    /// serialized.
    /// </summary>
    private void Save()
    {
        var storage = EncryptedStorage.CreateEncryptedStorage(_keys, JsonSerializer.Serialize(_values));
        File.WriteAllText(_path, JsonSerializer.Serialize(storage));
    }
}
