/*
 * Maps the current connection status to the UI view that should be shown.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Types;

namespace Shared.Client.Logic.Components.Ui.Extensions
{
    public static class StatusProviderExtensions
    {
        public static ModelViewType GetView(this StatusProvider statusProvider)
        {
            switch (statusProvider.ConnectionStatus)
            {
                case ConnectionStatus.Connecting:
                    return ModelViewType.Connecting;
                case ConnectionStatus.PartiallyConnected:
                    return ModelViewType.PartiallyConnected;
                case ConnectionStatus.NoneConnected:
                    return ModelViewType.NoneConnected;
                case ConnectionStatus.Connected:
                    return ModelViewType.Connected;
                case ConnectionStatus.Disconnecting:
                    return ModelViewType.Disconnecting;
                default:
                    // Any status not listed above leads to Login only when a profile is selected
                    // and loading has finished; otherwise it leads to Setup.
                    var setup = statusProvider.AppSettings.Setup;
                    return setup.Created && !setup.Loading ? ModelViewType.Login : ModelViewType.Setup;
            }
        }
    }
}
