/*
 * Holds the system proxy settings and turns them into a proxy auto-config script. The script is
 * downloaded from the auto-config URL when that is enabled and can be read. Otherwise one is built
 * that sends all traffic through the fixed HTTP proxy, or directly when that proxy is off.
 */
using System;
using System.Threading.Tasks;
using Shared.Debug;

namespace Shared.Proxy
{
    public class OsProxyConfig
    {
        public string AutoConfigUrl { get; set; } = "";

        public bool IsAutoConfigUrlEnabled { get; set; }

        public ProxyServer HttpProxy { get; set; } = new();

        public string ProxyOverride { get; set; } = "";

        /// <summary>
        /// Only the single HTTP proxy is counted, so the value is 0 or 1.
        /// </summary>
        public int TotalProxies => HttpProxy.IsEnabled ? 1 : 0;

        public string GetProxyAutoConfigScript()
        {
            if (IsAutoConfigUrlEnabled && !string.IsNullOrEmpty(AutoConfigUrl))
            {
                try
                {
                    using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    // Blocks the calling thread for up to the 10-second timeout while the script
                    // downloads.
                    return client.GetStringAsync(AutoConfigUrl).GetAwaiter().GetResult();
                }
                catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException or InvalidOperationException)
                {
                    Log.Warn($"Proxy auto config script '{AutoConfigUrl}' could not be read: {e.Message}");
                }
            }

            // With the proxy on at server "proxy" and port 8080, this gives "PROXY proxy:8080;
            // DIRECT", so direct access is the fallback.
            var proxy = HttpProxy.IsEnabled ? $"PROXY {HttpProxy.Server}:{HttpProxy.Port}; DIRECT" : "DIRECT";
            // The doubled braces produce literal braces in the JavaScript function that is
            // returned.
            return $"function FindProxyForURL(url, host) {{ return \"{proxy}\"; }}\n";
        }

        public class ProxyServer
        {
            public bool IsEnabled { get; set; }

            public string Server { get; set; } = "";

            public int Port { get; set; }
        }
    }
}
