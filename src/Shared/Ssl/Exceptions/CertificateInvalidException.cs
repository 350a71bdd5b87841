/*
 * Exception for an invalid certificate with a localized message; CA marks the CA certificate.
 */
using System.IO;
using Shared.Client.Resources;

namespace Shared.Ssl.Exceptions
{
    public class CertificateInvalidException : IOException
    {
        public bool CA { get; }

        public CertificateInvalidException(bool ca = false) : base(I18NHelper.Localize("Exception.InvalidCert"))
        {
            CA = ca;
        }
    }
}
