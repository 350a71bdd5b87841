/*
 * Immutable holder for a PEM public key and the private key that matches it.
 */
namespace Shared.Client.Types.RsaKey;

public class RsaKeyPair
{
    public RsaKeyPair(string publicKey, string privateKey)
    {
        PublicKey = publicKey;
        PrivateKey = privateKey;
    }

    public string PublicKey { get; }

    public string PrivateKey { get; }
}
