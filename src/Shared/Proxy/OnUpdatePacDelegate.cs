/*
 * Callback type receiving a PAC string along with its OS proxy config.
 */
namespace Shared.Proxy
{
    public delegate void OnUpdatePacDelegate(string pac, OsProxyConfig config);
}
