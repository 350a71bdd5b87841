/*
 * Error record laid out byte-packed for native interop: an error code followed by an inline buffer
 * of 512 characters for the text.
 */
using System.Runtime.InteropServices;

namespace Shared.Vpn
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VpnDriverError
    {
        public readonly VpnErrorCode VpnErrorCode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public readonly string VpnErrorText;
    }
}
