// Stand-in for the SDP controller: its CA and TLS server certificate, made at first start in the data folder.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Stubs.Controller;

public class ControllerCertificates
{
    public ControllerCertificates(string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        var caPath = Path.Combine(dataFolder, "ca.pem");
        var keyPath = Path.Combine(dataFolder, "ca.key");
        if (!File.Exists(caPath))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=SDP Stand-in Controller CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllText(caPath, ca.ExportCertificatePem());
            File.WriteAllText(keyPath, key.ExportRSAPrivateKeyPem());
        }

        Ca = X509Certificate2.CreateFromPemFile(caPath, keyPath);
        Server = Issue("localhost", true);
    }

    public X509Certificate2 Ca { get; }

    public X509Certificate2 Server { get; }

    public string CaPem => Ca.ExportCertificatePem();

    public string CaFingerprint => Convert.ToHexStringLower(SHA256.HashData(Ca.RawData));

    public string Sign(string distinguishedName, RSA publicKey)
    {
        var request = new CertificateRequest(distinguishedName, publicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.Create(Ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(8));
        return certificate.ExportCertificatePem();
    }

    public X509Certificate2 Issue(string commonName, bool server, RSA key = null)
    {
        key ??= RSA.Create(2048);
        var request = new CertificateRequest($"CN={commonName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (server)
        {
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(commonName);
            names.AddIpAddress(System.Net.IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
        }
        using var certificate = request.Create(Ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(8));
        return X509CertificateLoader.LoadPkcs12(certificate.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
    }
}
