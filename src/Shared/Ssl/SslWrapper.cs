/*
 * Declares the P/Invoke surface of the native shim library. It covers connect, read and write on
 * uint handles, error retrieval, certificate and key helpers, logging, packet packing, DNS
 * rewriting and the mum calls. The shim_connect helper packs its loose arguments into the
 * ConnectArgs and SpaArgs structs and passes both by reference to the native connect. The native
 * connect returns a handle that the other handle-based calls take. Every entry point is resolved
 * against the library named by DLLNAME.
 */
using System;
using System.Runtime.InteropServices;
using Shared.Vpn;

namespace Shared.Ssl
{
    public static class SslWrapper
    {
        /// <summary>
        /// Library name without an extension, so the runtime resolves the platform-specific file
        /// name.
        /// </summary>
        private const string DLLNAME = "shim";

        public enum ShimLogLevel
        {
            NoLog = -1,
            Level1 = 1,
            Level2 = 2
        }

        public enum ShimMumResult
        {
            OK = 0,
            NO_SYSTEM_DIR = -1,
            NO_DLL = -2,
            BAD_DLL = -3,
            FILTER_INIT = -4,
            UNKNOWN = -99
        }

        /// <summary>
        /// The native side calls back with StdCall. The delegate passed in must stay referenced as
        /// long as it is registered, or the garbage collector may reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void LogCallback(string output);

	    /// <summary>
	    /// Marshalled in declaration order, so the field order must match the native struct.
	    /// </summary>
	    public struct SpaArgs
	    {
		    public string mode;
		    public string name;
		    public string key;
	    }

	    /// <summary>
	    /// The field order is the native layout as well; reordering fields or changing their types
	    /// changes what the native side reads.
	    /// </summary>
	    public struct ConnectArgs
	    {
		    public string id;
            public string hostname;
            public string ip;
		    public int port;
		    public int timeout;
		    public bool tunnel;
		    public bool dtls;
		    public bool no_crl;
		    public string p12;
		    public string ca;
            public string realip;
			public string clientVersion;
        };

        /// <summary>
        /// SslSocket treats a result of 0 as failure and reads the details from vpnDriverError.
        /// </summary>
        [DllImport(DLLNAME, EntryPoint = "shim_connect")]
        public static extern uint shim_connect_native(ref ConnectArgs args, ref SpaArgs spa, out VpnDriverError vpnDriverError);

        [DllImport(DLLNAME)]
        public static extern void shim_disconnect(uint b);

        [DllImport(DLLNAME)]
        public static extern void shim_get_last_error(uint b, out VpnDriverError error);

        [DllImport(DLLNAME)]
        public static extern int shim_fd_read(int fd, byte[] buf, int len, int timeout);

        /// <summary>
        /// Returns the number of bytes placed in buf; SslSocket treats 0 or less as failure and
        /// then calls shim_get_last_error.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern int shim_read(uint b, byte[] buf, int len, int timeout);

        /// <summary>
        /// SslSocket treats any return value other than len as a failed write.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern int shim_write(uint b, byte[] buf, int len, int timeout);

        [DllImport(DLLNAME)]
        public static extern string shim_pkcs12_create(string clientCertificate, string clientPrivateKey);
        
        [DllImport(DLLNAME)]
        public static extern string shim_rsa_keygen(int keySize);

        [DllImport(DLLNAME)]
        public static extern void shim_set_log_callback([MarshalAs(UnmanagedType.FunctionPtr)] LogCallback callbackPointer, ShimLogLevel logLevel);

        [DllImport(DLLNAME)]
        public static extern string shim_get_ssl_version();

        [DllImport(DLLNAME)]
        public static extern int shim_read_packet(uint b, byte[] buf, int len, int timeout);

        [DllImport(DLLNAME)]
        public static extern int shim_unpack(byte compressionAlgorithm, byte[] inbuf, int inpos, int inlen, byte[] outbuf, int outlen);

        [DllImport(DLLNAME)]
        public static extern int shim_pack(byte compressionAlgorithm, byte[] inbuf, int inlen, byte[] outbuf, int outpos, int outlen);

        [DllImport(DLLNAME)]
        public static extern void shim_log_device(string msg);

        [DllImport(DLLNAME)]
        public static extern ShimMumResult shim_mum_enable();

        [DllImport(DLLNAME)]
        public static extern int shim_mum_add_mapping(string ip);

        [DllImport(DLLNAME)]
        public static extern int shim_mum_remove_mapping();
    
        /// <summary>
        /// Returns a native context pointer that the request and reply calls take and that
        /// shim_dns_rewrite_destroy releases.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern IntPtr shim_dns_rewrite_create(string dns_servers, string search_domains);

        [DllImport(DLLNAME)]
        public static extern void shim_dns_rewrite_request(IntPtr ctx, byte[] pkt, int pktlen);

        [DllImport(DLLNAME)]
        public static extern void shim_dns_rewrite_reply(IntPtr ctx, byte[] pkt, int pktlen);

        [DllImport(DLLNAME)]
        public static extern void shim_dns_rewrite_destroy(IntPtr ctx);

	    public static uint shim_connect(
		    string id,
            string hostname,
            string ip,
		    int port,
		    int timeout,
		    bool tunnel,
		    bool dtls, 
		    string clientP12,
		    string caCertificate,
		    string spaMode,
		    string spaName,
		    string spaKey,
		    string overrideSrcIp,
			string clientVersion,
		    out VpnDriverError vpnDriverError) {

		    // Every field is assigned before the by-ref call, because the struct has no
		    // initializer and must be definitely assigned.
		    ConnectArgs args;
		    args.id = id;
            args.hostname = hostname;
            args.ip = ip;
		    args.port = port;
		    args.timeout = timeout;
		    args.tunnel = tunnel;
		    args.dtls = dtls;
		    // no_crl is always false from this helper; callers have no parameter for it.
		    args.no_crl = false;
		    args.p12 = clientP12;
		    args.ca = caCertificate;
            args.realip = overrideSrcIp;
			args.clientVersion = clientVersion;

		    SpaArgs spa;
		    spa.mode = spaMode;
		    spa.name = spaName;
		    spa.key = spaKey;

		    return shim_connect_native(ref args, ref spa, out vpnDriverError);
	    }
    }
}
