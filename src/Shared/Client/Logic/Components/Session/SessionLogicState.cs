/*
 * States of the session state machine, each allowing exactly one next state: idle to logging in,
 * logging in to logged in, logged in to disconnecting, and disconnecting back to logging in. Each
 * state's Process hands the work to SessionLogic. The logged-in state also derives the connection
 * status from how many sites are connected.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

public abstract class SessionLogicState(SessionLogic logic) : InternalState<SessionLogic>(logic)
{
    public ConnectionStatus ConnectionStatus { get; set; }
}

internal class IdleState(SessionLogic logic) : SessionLogicState(logic)
{
    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is LoggingInState;
    }

    public override void Process(Time currentTime) { }

    public override string ToString()
    {
        return "idle";
    }
}

internal class LoggingInState(SessionLogic logic) : SessionLogicState(logic)
{
    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is LoggedInState;
    }

    public override void Process(Time currentTime)
    {
        Logic.ProcessLoggingIn(currentTime);
    }

    public override string ToString()
    {
        return "loggingIn";
    }
}

internal class LoggedInState : SessionLogicState
{
    /// <summary>
    /// Limits how long the state may stay Connecting before falling back to NoneConnected.
    /// </summary>
    private readonly RetryTimer _connectingTimer;

    public LoggedInState(SessionLogic logic, int timeout) : base(logic)
    {
        ConnectionStatus = ConnectionStatus.Connecting;
        _connectingTimer = new RetryTimer(timeout);
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is DisconnectingState;
    }

    public override void Process(Time currentTime)
    {
        Logic.ProcessSubLogic(currentTime);

        var connectionStatus = Logic.GetConnectedSites() switch
        {
            SessionLogic.ConnectedSitesStatus.All => ConnectionStatus.Connected,
            SessionLogic.ConnectedSitesStatus.Partially => ConnectionStatus.PartiallyConnected,
            _ when ConnectionStatus == ConnectionStatus.Connecting && !_connectingTimer.HasTimedOut(currentTime) => ConnectionStatus.Connecting,
            _ => ConnectionStatus.NoneConnected
        };

        // An unchanged status returns early, so HandleConnectionStatusChanged fires only on real
        // changes.
        if (connectionStatus == ConnectionStatus)
        {
            return;
        }

        // Once the status leaves Connecting it cannot return to it in this state, because the
        // Connecting arm requires the current status to already be Connecting.
        if (connectionStatus != ConnectionStatus.Connecting)
        {
            _connectingTimer.Reset();
        }

        ConnectionStatus = connectionStatus;
        Logic.HandleConnectionStatusChanged();
    }

    public override string ToString()
    {
        return "loggedIn";
    }
}

internal class DisconnectingState : SessionLogicState
{
    public DisconnectingState(SessionLogic logic) : base(logic)
    {
        ConnectionStatus = ConnectionStatus.Disconnecting;
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is LoggingInState;
    }

    public override void Process(Time currentTime)
    {
        Logic.ProcessDisconnecting();
    }

    public override string ToString()
    {
        return "disconnecting";
    }
}
