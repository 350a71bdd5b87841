/*
 * Certificate purposes; Certificate is zero and so the default value.
 */
namespace Shared.Client.Tokens
{
    public enum SecureCertificatePurpose
    {
        Certificate,
        SmartCardReader
    }
}
