namespace Shared.Client.Logic.Provider.Interfaces
{
    public enum TokenValidity
    {
        Valid,
        Expiring,
        Expired,
        NeedsRefresh
    }
}
