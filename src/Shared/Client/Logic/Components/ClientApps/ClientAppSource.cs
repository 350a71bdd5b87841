/*
 * Holds one source's latest client app list and signals changes. Setting ClientApps, or changing
 * IsOnline, raises the change flag. ConsumeClientApps hands the list over and lowers the flag.
 * Every set of the flag, up or down, fires OnSourceChanged with the source id.
 */
using ClientApp = Shared.Client.Logic.Components.ClientApps.Types.ClientApp;

namespace Shared.Client.Logic.Components.ClientApps
{
    public class ClientAppSource : Interfaces.IClientAppSourceProvider
    {
        private readonly object _sourceChangeLock = new object();

        public event Action<string> OnSourceChanged;
        public string Id { get; }

        public bool SourceChanged
        {
            get => _sourceChanged;
            private set
            {
                _sourceChanged = value;
                OnSourceChanged?.Invoke(Id);
            }
        }

        public bool IsOnline
        {
            get => _isOnline;
            set
            {
                if (_isOnline != value)
                {
                    _isOnline = value;
                    SourceChanged = true;
                }
            }
        }

        public List<ClientApp> ClientApps
        {
            set
            {
                lock (_sourceChangeLock)
                {
                    _clientApps = value;
                    SourceChanged = true;
                }
            }
        }

        private bool _sourceChanged;
        private bool _isOnline;
        private List<ClientApp> _clientApps;

        public ClientAppSource(string id)
        {
            Id = id;
            _clientApps = null;
        }

        public List<ClientApp> ConsumeClientApps()
        {
            // The shared lock makes reading the list and lowering the flag one step against a
            // concurrent ClientApps set, so a new list is not marked consumed unseen.
            lock (_sourceChangeLock)
            {
                SourceChanged = false;
                return _clientApps;
            }
        }

        /// <summary>
        /// Empties, in place, the list instance ConsumeClientApps returns, without raising the
        /// flag.
        /// </summary>
        public void Clear()
        {
            _clientApps?.Clear();
        }
    }
}
