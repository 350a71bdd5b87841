/*
 * Six connection states; Idle is zero and so the default value.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public enum ConnectionStatus
    {
        Idle,
        Connecting,
        PartiallyConnected,
        NoneConnected,
        Connected,
        Disconnecting
    }
}
