/*
 * Exposes the current device claims token and an event raised on its updates.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface IDeviceClaimsTokenConsumer
    {
        event DeviceClaimsUpdated DeviceClaimsUpdated;

        DeviceClaimsToken DeviceClaimsToken { get; }
    }
}
