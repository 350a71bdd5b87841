/*
 * Token validity states; NotValid is zero and so the default.
 */
namespace Shared.Client.Logic.Provider.Interfaces
{
    public enum TokenValidity
    {
        NotValid,
        Valid,
        Expiring,
        Expired,
        NeedsRefresh
    }
}
