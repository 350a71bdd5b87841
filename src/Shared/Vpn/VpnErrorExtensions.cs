/*
 * Helpers for VPN driver errors: a log string for a driver error, a mapping from error codes to
 * IOException subtypes, and a check for client certificate failures.
 */
using Shared.Client.Resources;
using Shared.Ssl.Exceptions;

namespace Shared.Vpn
{
    public static class VpnErrorExtensions
    {
        public static string ToLogString(this VpnDriverError error)
        {
            return $"[VpnDriverError: Code={error.VpnErrorCode}, Text={error.VpnErrorText}]";
        }

        public static IOException ToException(this VpnErrorCode code)
        {
            switch (code)
            {
                // Server and CA certificate errors build the certificate exception with true. A
                // server name mismatch uses its default constructor.
                case VpnErrorCode.BadServerCertificate:
                case VpnErrorCode.BadCACertificate:
                    return new CertificateInvalidException(true);
                case VpnErrorCode.ServerNameError:
                    return new CertificateInvalidException();
                default:
                    // Any other code becomes a general connection failure with a localized
                    // message.
                    return new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
            }
        }

        public static bool IsBadClientCertificate(this VpnErrorCode code)
        {
            // True for a rejected or revoked client certificate.
            return code is VpnErrorCode.BadClientCertificate or VpnErrorCode.CrlCertRevoked;
        }
    }
}
