/*
 * Storage contract for credentials, refresh tokens, onboarding cookies, CA and client certificates
 * and profiles, each looked up by a string key. A few members have default bodies, so
 * implementations may omit them.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

public interface ISecureStorage {
    /// <summary>
    /// True only when a fetch returns a non-null credential that is not empty, so a missing entry
    /// and an empty one both count as absent.
    /// </summary>
    bool HasCredentials(string profileId) {
        var creds = FetchCredentials(profileId);
        return creds is not null && ! creds.IsNullOrEmpty();
    }

    void StoreCredentials(Credentials credentials, string profileId);
    Credentials FetchCredentials(string profileId);
    void RemoveCredentials(string profileId);
    string FetchOidcRefreshToken(string id);
    void StoreOidcRefreshToken(string id, string data);
    void RemoveOidcRefreshToken(string id);
    void StoreOnBoardingCookie(string key, string value);
    string FetchOnBoardingCookie(string key);
    void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);
    void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);
    string FetchNextCaCertificate(string hostname);
    string? FetchCaCertificate(string hostname, bool useSystemStore);
    /// <summary>
    /// Defaults to false, so an implementation reports a certificate pin dialogue only when it
    /// overrides this.
    /// </summary>
    bool HasCertificatePinDialogue => false;

    void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);
    void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);
    string? FetchClientCertificate(string distinguishedName);

    void RemoveClientCertificate(string distinguishedName);
    /// <summary>
    /// The default throws NotImplementedException, so callers must only use this on implementations
    /// that override it.
    /// </summary>
    List<SecureCertificate> FetchAuthenticationCertificates() => throw new NotImplementedException();
    List<string> FetchProfileIds();
    void StoreProfile(string id, string data);
    string LoadProfile(string id);
    void RemoveProfile(string id);
    void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data);
    /// <summary>
    /// Going by the name, each configuration is handed out once and removed from storage as it is
    /// read.
    /// </summary>
    IEnumerable<(string configuringCollectiveIdentifier, string data)> GetAndDeleteProfileConfigurations();
    /// <summary>
    /// The default ignores the blob.
    /// </summary>
    void SaveFromBlob(string blob) {}

    event Action OnReload;
    void Wipe();
}
