/*
 * Sorts ConnectionStatus values into three groups: connected (Connected, PartiallyConnected,
 * NoneConnected), logged in (those plus Connecting) and disconnected (Idle, Disconnecting).
 * Connecting is logged in but neither connected nor disconnected, and any other value returns
 * false from all three.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public static class ConnectionStatusExtensions
    {
        public static bool IsConnected(this ConnectionStatus connectionStatus)
        {
            return connectionStatus is ConnectionStatus.Connected or ConnectionStatus.PartiallyConnected
                or ConnectionStatus.NoneConnected;
        }

        public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
        {
            return IsConnected(connectionStatus) || connectionStatus == ConnectionStatus.Connecting;
        }

        public static bool IsDisconnected(this ConnectionStatus connectionStatus)
        {
            return connectionStatus is ConnectionStatus.Idle or ConnectionStatus.Disconnecting;
        }
    }
}
