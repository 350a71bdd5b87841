/*
 * Holds the status provider and web flag fixed at construction. It passes them, with a per-call
 * communication channel and main-connection flag, to each new EmpowerLiveApp it creates.
 */
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui;
using Shared.Base.Stream.Interfaces;

namespace Shared.Client.Logic.Factory
{
    public class EmpowerLiveAppFactory
    {
        private readonly StatusProvider _statusProvider;
        private readonly bool _isWeb;

        public EmpowerLiveAppFactory(StatusProvider statusProvider, bool isWeb)
        {
            _statusProvider = statusProvider;
            _isWeb = isWeb;
        }

        public EmpowerLiveApp Create(ITextMessageCommunication communication, bool isMainConnection)
        {
            return new EmpowerLiveApp(communication, _statusProvider, isMainConnection, _isWeb);
        }
    }
}
