namespace Shared.Proxy
{
    public delegate void OnProxySiteStatusChangedDelegate(Shared.Client.Logic.Components.Sites.Types.Sites sites, string ip4, string ip6);
}
