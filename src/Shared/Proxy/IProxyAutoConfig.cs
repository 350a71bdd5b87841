/*
 * Sets and reads the operating system proxy configuration.
 */
namespace Shared.Proxy
{
    public interface IProxyAutoConfig
    {
        void SetOsProxyConfig(OsProxyConfig config);
        OsProxyConfig GetOsProxyConfig();
    }
}
