using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;
using Shared.Ssl.Server;

namespace Shared.Client.App;

public class TcpServiceServerCommunicationFactory : IServiceServerCommunicationFactory
{
    private readonly int _port;

    public TcpServiceServerCommunicationFactory(int port)
    {
        _port = port;
    }

    public ICommunicationServer Create(string workingDirectory = null, bool start = true)
    {
        var listener = new TcpSocketListener(_port, "Service", false);
        if (start) listener.Start();
        return listener;
    }
}
