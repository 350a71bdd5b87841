/*
 * Declares the certificate provider the client logic uses. It holds the CA and VPN certificates
 * and a force-update setting. It retrieves CA, next-CA and VPN certificates through the fetcher
 * and secure storage it is given, removes a client certificate for a controller, clears login
 * tokens, and builds an SPA config from an entitlement token. It raises events when the VPN or CA
 * certificate is updated.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using System;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void VpnCertificateInfoUpdated();

    public interface ICertificateProvider
    {
        event VpnCertificateInfoUpdated OnVpnCertificateUpdated;

        /// <summary>
        ///     Event to signal that the Ca Certificate is updated.
        /// </summary>
        event CaCertificateInfoUpdated OnCaCertificateUpdated;

        /// <summary>
        /// CaCertificate has a setter while VpnCertificate is read-only.
        /// </summary>
        string CaCertificate { get; set; }

        string VpnCertificate { get; }

        CertificationForceUpdate CertificationForceUpdate { get; set; }

        SpaConfig GetSpa(EntitlementToken entitlementToken);

        void CleanLoginTokens();

        string RetrieveCaCertificate(ControllerUrl controllerUrl,
                                     ICaCertificateFetcher fetcher,
                                     ISecureStorage storage,
                                     bool throwIfNotStoredInSystem);
        void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);

        bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher,
                                    ISecureStorage storage,
                                    String storageName);

        void RemoveClientCertificate(ControllerUrl controllerUrl);
    }
}
