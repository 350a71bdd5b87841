namespace Shared.Proxy
{
    public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
}
