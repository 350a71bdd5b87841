/*
 * Binds three native functions from the shimfido2 library through P/Invoke. Register and
 * authenticate each take a request string and return a response string, with the error code passed
 * out. The third function installs a log callback with a log level.
 */
using System.Runtime.InteropServices;

namespace Shared.FIDO2
{
    /// <summary>
    /// Fido2Wrapper provides a simple interface for using the Fido2 shim dll resource in C#.
    /// </summary>
    public static class Fido2Wrapper
    {
        public enum Fido2ShimLogLevel
        {
            /// <summary>
            /// NoLog is -1, and no member has the value 0 that an unset field holds.
            /// </summary>
            NoLog  = -1,
            Level1 = 1,
            Level2 = 2
        }

        /// <summary>
        /// Uses StdCall so that native code can invoke this managed delegate; the delegate must
        /// stay referenced while it is registered, or the garbage collector may free it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void LogCallback(string output);

        private const string Dllname = "shimfido2";
        
        [DllImport(Dllname)]
        public static extern string shim_fido2_register(string request, out Fido2ErrorCode errorCode);

        [DllImport(Dllname)]
        public static extern string shim_fido2_authenticate(string request, out Fido2ErrorCode errorCode);
       
        [DllImport(Dllname)]
        public static extern void shim_fido2_set_log_callback(
            [MarshalAs(UnmanagedType.FunctionPtr)]LogCallback callbackPointer, 
            Fido2ShimLogLevel logLevel);
    }
}
