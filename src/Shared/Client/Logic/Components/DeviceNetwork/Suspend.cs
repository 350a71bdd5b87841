/*
 * Parameterless, void callback type for suspend notifications; carries no data.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public delegate void Suspend();
}
