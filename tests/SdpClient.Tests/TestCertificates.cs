/*
 * Creates RSA certificates for tests. CreateCa makes a self-signed CA that may sign certificates
 * but not further CAs. Issue uses that CA to sign a certificate with a DNS subject alternative
 * name and returns it with its private key. Validity starts one day in the past, so each
 * certificate is valid as soon as it is made.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SdpClient.Tests;

public static class TestCertificates
{
    public static X509Certificate2 CreateCa(string name)
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a CA with path length 0, so it cannot sign further CAs; the
        // extension is critical.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    public static X509Certificate2 Issue(X509Certificate2 ca, string name)
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(name);
        request.CertificateExtensions.Add(san.Build());
        // An 8-byte random serial number for each issued certificate.
        var serial = RandomNumberGenerator.GetBytes(8);
        using var certificate = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), serial);
        // Create returns a certificate without the private key; CopyWithPrivateKey joins the key,
        // and the PKCS#12 export and reload return a certificate that carries it.
        return X509CertificateLoader.LoadPkcs12(certificate.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
    }
}
