/*
 * Error codes reported by the VPN layer fall in two numbered ranges, 1 to 11 and 100 to 108, with
 * None as zero. VpnDriverError carries this enum as a raw integer across interop, so changing any
 * numeric value changes how native errors are read.
 */
using System;


namespace Shared.Vpn
{
    [Flags]
    public enum VpnErrorCode
    {
        None = 0,
        GenericError = 1,
        DecodeError = 2,
        SslError = 3,
        BadClientCertificate = 4,
        BadServerCertificate = 5,
        BadCACertificate = 6,
        ServerNameError = 7,
        TimeoutError = 8,
        SpaError = 9,
        CrlMissing = 10,
        CrlCertRevoked = 11,
        IllegalParameter = 100,
        NoSuchVpnName = 101,
        InvalidRequest = 102,
        NoSuchMethod = 103,
        IpAddressChanged = 104,
        SuspendedResumed = 105,
        IntegrityCheckFailed = 106,
        NetworkError = 107,
        Unknown = 108,
    }
}
