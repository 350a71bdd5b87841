/*
 * Proxy configuration that changes nothing. Setting only logs the requested auto-config URL, and
 * reading returns a new default OsProxyConfig.
 */
using Shared.Debug;

namespace Shared.Proxy
{
    public class NullProxyAutoConfig : IProxyAutoConfig
    {
        public void SetOsProxyConfig(OsProxyConfig config)
        {
            Log.Info($"OS proxy settings are not changed on this platform (proxy auto config URL '{config.AutoConfigUrl}').");
        }

        public OsProxyConfig GetOsProxyConfig()
        {
            return new OsProxyConfig();
        }
    }
}
