using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.App;

/// <summary>
/// Exposes client configuration by delegating to the JSON settings manager and the file secure
/// storage. Credentials are kept under one fixed id, and authentication certificates are kept under
/// keys that start with "authentication/".
/// </summary>
public class ConfiguratorManager : IConfiguratorManager
{
    /// <summary>
    /// Every credential store, fetch and remove uses this one id, so at most one set of credentials
    /// is addressable here.
    /// </summary>
    private const string CredentialsId = "headless";
    private const string AuthenticationCertificatePrefix = "authentication/";

    private readonly JsonSettingsManager _settingsManager;
    private readonly FileSecureStorage _secureStorage;

    public ConfiguratorManager(JsonSettingsManager settingsManager, FileSecureStorage secureStorage)
    {
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
    }

    public Uri? ControllerUrl
    {
        get => _settingsManager.ControllerUrl;
        set => _settingsManager.ControllerUrl = value;
    }

    public string? PreferredAuthenticationCertificateName
    {
        get => _settingsManager.PreferredAuthenticationCertificateName;
        set => _settingsManager.PreferredAuthenticationCertificateName = value;
    }

    public void ReloadConfiguration() => _settingsManager.Reload();
    public void RemoveControllerUrl() => ControllerUrl = null;
    public void RemoveProfilesControlledByAdminCollectives() => _settingsManager.ProfilesControlledByAdminCollectives = null;
    public void RemoveCredentials() => _secureStorage.RemoveCredentials(CredentialsId);
    public void RemoveCaCert(string hostname) => _secureStorage.RemoveCaCertificate(hostname);
    public void RemoveAuthenticationCertificateName() => PreferredAuthenticationCertificateName = null;
    public void StoreCredentials(Credentials credentials) => _secureStorage.StoreCredentials(credentials, CredentialsId);
    public Credentials GetCredentials() => _secureStorage.FetchCredentials(CredentialsId);

    public string? StoreAuthenticationCert(string? authenticationCertificatePath, string? authenticationCertificatePassword)
    {
        // Exportable is required because the certificate is exported again below with its private
        // key. The path must be non-null, because the ! only silences the compiler.
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(authenticationCertificatePath!, authenticationCertificatePassword,
            X509KeyStorageFlags.Exportable);
        if (!certificate.HasPrivateKey) throw new CryptographicException("The certificate has no private key.");

        // The simple name is both the storage key suffix and the return value, so two certificates
        // with the same simple name map to the same key.
        var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        _secureStorage.StoreClientCertificate(AuthenticationCertificatePrefix + name, Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12)));
        return name;
    }

    public SecureCertificate GetAuthenticationCert()
    {
        // When no preferred name is set, the key is just the prefix. A missing entry yields null
        // rather than an exception.
        var stored = _secureStorage.FetchClientCertificate(AuthenticationCertificatePrefix + PreferredAuthenticationCertificateName);
        return stored == null ? null : Pkcs12Certificate.Create(Convert.FromBase64String(stored));
    }
}
