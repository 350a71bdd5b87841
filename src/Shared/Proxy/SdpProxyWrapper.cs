/*
 * Exposes the native sdp_proxy library to managed code through P/Invoke, along with the callback
 * delegate types the native side calls back into. sdp_proxy_new yields an opaque handle, and every
 * other function takes it as its first argument p; sdp_proxy_free releases it. The configuration
 * calls set listeners, callbacks, gateways, routes, DNS and proxy rules on that handle.
 * sdp_proxy_run and sdp_proxy_stop control the proxy it holds.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace Shared.Proxy
{
    public static class SdpProxyWrapper
    {
        /// <summary>
        /// The runtime's native library loader resolves this name and applies the platform's prefix
        /// and extension, so the file found may be sdp_proxy.dll or libsdp_proxy.so.
        /// </summary>
        private const string DLLNAME = "sdp_proxy";


        /// <summary>
        /// These delegates are marshalled as plain stdcall function pointers, and such a pointer
        /// does not keep its delegate alive. The caller must hold a reference to each instance
        /// passed in for as long as the native side may invoke it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProxyErrorCallback(string message, IntPtr param);

        /// <summary>
        /// buf points to len bytes of unmanaged memory; copy them, for example with Marshal.Copy,
        /// before treating them as a managed array.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void VpnCloseCallback(long id, IntPtr param);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProxyLogCallback(string message, int level);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProxyPacCallback(string pacurl);

        [DllImport(DLLNAME)]
        public static extern IntPtr sdp_proxy_new();

        [DllImport(DLLNAME)]
        public static extern long sdp_proxy_set_logcallback(IntPtr p, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyLogCallback logCallback, int logLevel);

        [DllImport(DLLNAME)]
        public static extern long sdp_proxy_set_errorcallback(IntPtr p, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyErrorCallback errorCallback, IntPtr errparam);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_paccallback(IntPtr p, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyPacCallback pacCallback);

        /// <summary>
        /// num is an sbyte, so managed callers cannot pass a value above 127.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_listen_port_range(IntPtr p, ushort port, sbyte num);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_pac_listen_port_range(IntPtr p, ushort port, sbyte num);

        /// <summary>
        /// Strings use default DllImport marshalling, which copies them out as null-terminated ANSI
        /// text on Windows and UTF-8 elsewhere.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_listen_host(IntPtr p, string host);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_pac_listen_host(IntPtr p, string host);

        [DllImport(DLLNAME)]
        public static extern long sdp_proxy_add_gateway(IntPtr p, string name, string ipv4, string ipv6, uint connectionHandler,
            [MarshalAs(UnmanagedType.FunctionPtr)] VpnCtrlCallback vpnCtrlCallback, IntPtr ctrlparam,
            [MarshalAs(UnmanagedType.FunctionPtr)] VpnCloseCallback vpnCloseCallback,
            IntPtr closeparam);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_del_gateway(IntPtr p, long gwId);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_add_route(IntPtr p, string ip, string cidr, long gwId);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_del_route(IntPtr p, string ip, string cidr, long gwId);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_add_dns_server(IntPtr p, string dns);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_add_excluded_route(IntPtr p, string ip, string cidr, long gwId);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_del_excluded_route(IntPtr p, string ip, string cidr, long gwId);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_add_dns_search_domain(IntPtr p, string search);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_setup_dns_rewriter(IntPtr p, string dnsServers, string dnsSearchDomains);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_default_proxy(IntPtr p, string defaultProxy);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_add_noproxy_regexp(IntPtr p, string regex);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_current_pac_script(IntPtr p, string pacScript);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_update_current_pac_script(IntPtr p, string pacScript);

        [DllImport(DLLNAME)]
        public static extern int sdp_proxy_run(IntPtr p);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_stop(IntPtr p);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_free(IntPtr p);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_reset(IntPtr p);

    }
}
