/*
 * Obtains and holds the CA certificate and the per-user VPN client certificate for a controller
 * connection, using values already in secure storage where possible and asking the controller
 * otherwise. The CA path reads storage first and calls the CA fetcher only when nothing is stored
 * and system-store enforcement is off. The VPN path reuses a stored client certificate unless a
 * forced update is pending; otherwise it generates a key pair, has the controller sign the public
 * key, and stores the resulting certificate. Each assignment to the two certificate properties
 * raises its update event, so listeners see every change, including clears.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    private readonly ISecureStorage _secureStorage;
    private readonly ITokenProvider _tokenProvider;
    private readonly ISslProvider _sslProvider;

    /// <summary>
    /// Backing fields for the event-raising properties below; writing to these fields directly
    /// would skip the update events.
    /// </summary>
    private string? _caCertificate;
    private string? _vpnCertificate;
    
    /// <summary>
    /// Main constructor; the two-argument overload below delegates here with a new SslProvider,
    /// which does key generation and certificate assembly.
    /// </summary>
    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
    {
        _secureStorage = secureStorage;
        _tokenProvider = tokenProvider;
        _sslProvider = sslProvider;
    }

    public event VpnCertificateInfoUpdated? OnVpnCertificateUpdated;
    public event CaCertificateInfoUpdated? OnCaCertificateUpdated;

    public string? CaCertificate
    {
        get => _caCertificate;
        // Raises OnCaCertificateUpdated on every assignment, even when the value is unchanged or
        // null.
        set
        {
            _caCertificate = value;
            OnCaCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// When this is VpnCert, RetrieveVpnCertificate ignores the stored client certificate and
    /// requests a new one; a successful signing resets it to NoUpdate.
    /// </summary>
    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    public string? VpnCertificate
    {
        get => _vpnCertificate;
        // Private, so only this class sets it; every set, including the clear in CleanLoginTokens,
        // raises OnVpnCertificateUpdated.
        private set
        {
            _vpnCertificate = value;
            OnVpnCertificateUpdated?.Invoke();
        }
    }

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
        : this(secureStorage, tokenProvider, new SslProvider())
    {
    }

    /// <summary>
    /// Retrieves the CA certificate based on the given storage configuration.
    /// </summary>
    /// <param name="controllerUrl">controller url to identify the controller.</param>
    /// <param name="fetcher">CA certificate fetcher.</param>
    /// <param name="storage">secure storage instance.</param>
    /// <param name="throwIfNotStoredInSystem">Whether to throw an error if the CA certificate is not stored in the trusted system store.</param>
    /// <exception cref="CertificateInvalidException">is thrown if no CA certificate has been found in storage when enabled.</exception>
    public string? RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem)
    {
        // Fetch CA certificate from storage
        var storageCaCert = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);
        // A stored certificate makes the method return null, so a non-null result tells the caller
        // the certificate came from the controller rather than from storage.
        if (!string.IsNullOrEmpty(storageCaCert))
        {
            Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
            CaCertificate = storageCaCert;
            return null;
        }

        // With this flag set, falling back to the controller is not allowed, so a missing stored
        // certificate ends the attempt here.
        if (throwIfNotStoredInSystem)
        {
            Log.Warn("No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
            throw new CertificateInvalidException(false);
        }

        Log.Info("No CA certificate found in storage. Retrieving from controller.");

        // The fetched value is not written to storage here; it is only published through the
        // property and returned.
        CaCertificate = fetcher.GetCaCertificate(controllerUrl);
        return CaCertificate;
    }

    public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
    {
        // Only HttpNotFoundException is treated as the normal absence of a next CA certificate;
        // any other failure from the fetcher or storage propagates to the caller.
        try
        {
            Log.Info($"Checking next CA certificate.");
            var nextCaCertificate = fetcher.GetNextCaCertificate();
            Log.Info($"Received a next CA certificate. Storing it.");
            _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);
        }
        catch (HttpNotFoundException)
        {
            Log.Info($"No next CA certificate in the system.");
        }
    }

    /// <summary>
    /// Clears only the in-memory VPN certificate and raises its event; the stored client
    /// certificate is left in place.
    /// </summary>
    public void CleanLoginTokens()
    {
        VpnCertificate = null;
    }

    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        var spa = new SpaConfig();

        // Without an SPA key the returned config keeps its defaults; with a key, the name falls
        // back to the site Id when no key name is given.
        if (entitlementToken.SiteInfo.SpaKey != null)
        {
            spa.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            spa.Key = entitlementToken.SiteInfo.SpaKey;
        }

        return spa;
    }

    public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName)
    {
        // Precondition: the claims token and its distinguished name must be set before this call;
        // the value is used only in log messages.
        var distinguishingName = _tokenProvider.ClaimsToken!.Info.DistinguishedName!;

        var certificate = storage.FetchClientCertificate(storageName);
        // A stored certificate is reused unless a forced VPN certificate update is pending; an
        // empty string counts as missing.
        if (!string.IsNullOrEmpty(certificate) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            VpnCertificate = certificate;
            Log.Info($"VPN certificate found in secure storage for '{distinguishingName}'.");
            return true;
        }

        // The message is chosen from the in-memory certificate, not the stored one, to tell a
        // first request from a replacement.
        Log.Info(
            VpnCertificate == null
                ? $"No VPN certificate found in secure storage for '{distinguishingName}'. Generating a new key pair."
                : $"VPN certificate needs to be updated for '{distinguishingName}'. Generating a new key pair.");
        var keypair = _sslProvider.GenerateKeyPair();

        Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

        if (!SignVpnCertificate(keypair.PublicKey, out var signedCertificate, fetcher))
        {
            Log.Error($"VPN certificate signing for '{distinguishingName}' has failed.");
            // On signing failure the property reverts to whatever storage returned, which may be
            // null or empty, and the forced-update flag stays as it was, so a later call repeats
            // the request.
            VpnCertificate = certificate;
            return false;
        }

        Log.Info($"New VPN certificate for '{distinguishingName}' is retrieved from controller.");
        Log.Debug(signedCertificate);

        CertificationForceUpdate = CertificationForceUpdate.NoUpdate;

        Log.Info($"VPN certificate retrieved for {distinguishingName}.");

        // The final certificate is built from the generated key pair plus the controller-signed
        // certificate, then stored under storageName.
        VpnCertificate = _sslProvider.CreateCertificate(keypair, signedCertificate!);

        _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
        return true;
    }

    /// <summary>
    /// Turns a null signing result into false for the caller's branch.
    /// </summary>
    private static bool SignVpnCertificate(string rsaPublicKey, out string? vpnCertificate, IVpnCertificateFetcher fetcher)
    {
        vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);

        return vpnCertificate != null;
    }

    public void RemoveClientCertificate(ControllerUrl controllerUrl)
    {
        // Without a claims token no storage name can be derived, so nothing is removed.
        if (_tokenProvider.ClaimsToken == null)
            return;

        // The storage name is derived from the controller URL and the user's distinguished name,
        // so each user has a separate entry for each controller.
        var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, _tokenProvider.ClaimsToken.Info.DistinguishedName);
        _secureStorage.RemoveClientCertificate(storageName);
    }
}
