/*
 * Generates 2048-bit RSA key pairs as PEM text, and joins a signed PEM client certificate with its
 * PEM private key into a base64 string holding PKCS#12 bytes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider;

public class SslProvider : ISslProvider
{
    private const int KeySize = 2048;

    public RsaKeyPair GenerateKeyPair()
    {
        using var rsa = RSA.Create(KeySize);
        return new RsaKeyPair(rsa.ExportSubjectPublicKeyInfoPem(), rsa.ExportPkcs8PrivateKeyPem());
    }

    public string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate)
    {
        // The private key PEM has to belong to the certificate, such as the pair made earlier by
        // GenerateKeyPair, so that the exported PKCS#12 carries both certificate and key.
        using var certificate = X509Certificate2.CreateFromPem(signedClientCertificate, rsaKeyPair.PrivateKey);
        return Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12));
    }
}
