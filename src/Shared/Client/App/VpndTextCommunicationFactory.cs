using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;
using Shared.Ssl;
using Shared.Websocket;

namespace Shared.Client.App;

public class VpndTextCommunicationFactory : ITextCommunicationFactory
{
    private readonly Uri _uri;

    public VpndTextCommunicationFactory(int port)
    {
        _uri = new Uri($"ws://127.0.0.1:{port}/");
    }

    public ITextMessageCommunication Create()
    {
        var socket = new SocketCommunication(_uri, null, "vpnd");
        socket.Connect();
        var websocket = new WebsocketClientConnection(socket, "vpnd");
        try
        {
            websocket.ConnectWebsocket(_uri);
        }
        catch
        {
            websocket.Dispose();
            throw;
        }

        return websocket;
    }
}
