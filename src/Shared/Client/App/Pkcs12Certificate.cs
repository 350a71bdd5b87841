using System.Collections.Concurrent;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Tokens;

namespace Shared.Client.App;

public class Pkcs12Certificate : ISignableSecureCertificate
{
    private static readonly ConcurrentDictionary<string, SecureString> Pins = new();

    private readonly byte[] _pkcs12;
    private readonly string _password;

    private Pkcs12Certificate(byte[] pkcs12, string password)
    {
        _pkcs12 = pkcs12;
        _password = password;
    }

    public static SecureCertificate Create(byte[] pkcs12, string password = null)
    {
        var signer = new Pkcs12Certificate(pkcs12, password);
        using var certificate = signer.LoadPublic();
        return new SecureCertificate(signer)
        {
            Name = certificate.GetNameInfo(X509NameType.SimpleName, false),
            Id = certificate.Thumbprint,
            Issuer = certificate.Issuer,
            ValidFrom = certificate.NotBefore,
            ValidTo = certificate.NotAfter
        };
    }

    public SmartCardProperties GetSmartCardProperties(SecureCertificate certificate)
    {
        try
        {
            using var stored = Load();
            return default;
        }
        catch (CryptographicException)
        {
            return new SmartCardProperties { PinRequired = true };
        }
    }

    public byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] data, out bool requiresPin)
    {
        requiresPin = false;
        return Sign(_password, data);
    }

    public byte[] SignSecureCertificateDataUsingPin(SecureCertificate certificate, byte[] data, SecureString pin) =>
        Sign(new System.Net.NetworkCredential("", pin).Password, data);

    private byte[] Sign(string password, byte[] data)
    {
        using var stored = X509CertificateLoader.LoadPkcs12(_pkcs12, password);
        using var key = stored.GetRSAPrivateKey()!;
        return key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public byte[] FetchSecureCertificateDer(SecureCertificate certificate)
    {
        using var stored = LoadPublic();
        return stored.RawData;
    }

    public SecureString FetchCertificatePin(string thumbprint) => Pins.GetValueOrDefault(thumbprint)?.Copy();

    public void StoreCertificatePin(string thumbprint, SecureString pin) => Pins[thumbprint] = pin.Copy();

    public void RemoveCertificatePin(string thumbprint) => Pins.TryRemove(thumbprint, out _);

    private X509Certificate2 Load() => X509CertificateLoader.LoadPkcs12(_pkcs12, _password);

    private X509Certificate2 LoadPublic() =>
        X509CertificateLoader.LoadPkcs12(_pkcs12, _password, loaderLimits: new Pkcs12LoaderLimits { IgnorePrivateKeys = true });
}
