/*
 * Sends a ping frame on the shared stream each time the accumulated elapsed time reaches
 * TimeBetweenPings. WebsocketConnectionLogicUpdater drives Update.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;

namespace Shared.Websocket;

public class WebsocketConnectionLogic
{
    private readonly ICommunication _websocketConnection;
    private readonly bool _masking;

    public const float TimeBetweenPings = 5; // seconds
    public TimePassed TimeSincePing = 0;

    public WebsocketConnectionLogic(ICommunication websocketConnection, bool masking)
    {
        _websocketConnection = websocketConnection;
        _masking = masking;
    }

    private void SendPing()
    {
        WebsocketConnectionTransmit.SendPingMessage(_websocketConnection, _masking);
    }

    public void Update(TimePassed passed)
    {
        TimeSincePing += passed;
        // Example: starting at 0, Update(5) brings the total to 5, which meets the threshold, so a
        // ping is sent and the total resets to 0.
        if (TimeSincePing >= TimeBetweenPings)
        {
            TimeSincePing = 0;
            SendPing();
        }
    }
}
