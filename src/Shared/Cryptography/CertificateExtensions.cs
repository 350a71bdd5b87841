/*
 * Hashes a certificate's DER bytes with SHA-256 into 64 lowercase hex characters. Text containing
 * "-----BEGIN" is read as PEM, and anything else as bare base64 DER.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography;

public static class CertificateExtensions
{
    public static string GetSha256ThumbprintLower(this string certificate)
    {
        var der = certificate.Contains("-----BEGIN")
            ? X509Certificate2.CreateFromPem(certificate).RawData
            : Convert.FromBase64String(certificate);
        return Convert.ToHexStringLower(SHA256.HashData(der));
    }
}
