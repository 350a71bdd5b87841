/*
 * Backend that SecureCertificate delegates to for smart-card lookup, signing and DER export of a
 * certificate. The three PIN members have default bodies: fetch returns null, and store and remove
 * do nothing. An implementer without PIN caching therefore does not need to define them.
 */
using System;
using System.Security;

namespace Shared.Client.Tokens
{
    public interface ISignableSecureCertificate
    {
        SmartCardProperties GetSmartCardProperties(SecureCertificate certificate);
        /// <summary>
        /// Reports through requiresPin whether signing without a PIN needs one;
        /// SecureCertificate.SignData writes this straight into its RequiresPin state.
        /// </summary>
        byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] data, out bool requiresPin);
        byte[] SignSecureCertificateDataUsingPin(SecureCertificate certificate, byte[] data, SecureString pin);
        byte[] FetchSecureCertificateDer(SecureCertificate certificate);
        
        /// <summary>
        /// This is optional, so needs to be a method not an abstract property.
        /// </summary>
        public SecureString FetchCertificatePin(String thumbprint)
        {
            return null;
        }

        public void StoreCertificatePin(String thumbprint, SecureString pin)
        {}

        public void RemoveCertificatePin(String thumbprint)
        {}
    }
}
