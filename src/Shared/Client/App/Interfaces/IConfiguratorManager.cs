/*
 * Contract for reading and changing the client's stored configuration: controller URL,
 * credentials, CA certificates, authentication certificates and admin-controlled profiles.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Tokens;
using Shared.Utility;
namespace Shared.Client.App.Interfaces;

public interface IConfiguratorManager {
    /// <summary>
    /// By default the store lookup returns a new empty list and the setter ignores its value, so
    /// implementations without a local computer store need not override them.
    /// </summary>
    List<SecureCertificate> GetLocalComputerCertificates() => [];
    bool UseLocalComputerCertificateStore { set {} }
    
    void ReloadConfiguration();
    Uri? ControllerUrl { get; set; }
    string? PreferredAuthenticationCertificateName { get; set; }
    void RemoveControllerUrl();
    void RemoveProfilesControlledByAdminCollectives();
    void RemoveCredentials();
    void RemoveCaCert(string hostname);
    void RemoveAuthenticationCertificateName();
    void StoreCredentials(Credentials credentials);
    string? StoreAuthenticationCert(string? authenticationCertificatePath, string? authenticationCertificatePassword);
    Credentials GetCredentials();
    SecureCertificate GetAuthenticationCert();
}
