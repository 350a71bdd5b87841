/*
 * Defines the three BusinessLogic states and the moves each allows: idle may go anywhere, setup
 * only to profile, and profile only back to setup. No state accepts idle or itself as a target.
 * Each Process forwards to the matching BusinessLogic method.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic;

public abstract class BusinessLogicState(BusinessLogic logic) : InternalState<BusinessLogic>(logic);

internal class IdleState(BusinessLogic businessLogic) : BusinessLogicState(businessLogic)
{
    protected override bool IsValidTransition(IInternalState newState)
    {
        // Accepting any target lets both the constructor and the ready event leave idle.
        return true;
    }

    public override void Process(Time currentTime) { }

    public override string ToString()
    {
        return "idle";
    }
}

internal class SetupState(BusinessLogic businessLogic) : BusinessLogicState(businessLogic)
{
    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is ProfileState;
    }

    public override void Process(Time currentTime)
    {
        Logic.ProcessSetup(currentTime);
    }

    public override string ToString()
    {
        return "setup";
    }
}

internal class ProfileState(BusinessLogic businessLogic) : BusinessLogicState(businessLogic)
{
    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is SetupState;
    }

    public override void Process(Time currentTime)
    {
        Logic.ProcessProfile(currentTime);
    }

    public override string ToString()
    {
        return "profile";
    }
}
