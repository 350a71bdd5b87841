/*
 * Gives each state a typed reference to its owning logic and a checked transition.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic;

public abstract class InternalState<T>(T logic) : IInternalState
where T : IStateLogic
{
    protected readonly T Logic = logic;

    public abstract void Process(Time currentTime);

    protected abstract bool IsValidTransition(IInternalState newState);

    public bool DoTransition(IInternalState newState)
    {
        if (!IsValidTransition(newState))
        {
            return false;
        }

        // These hooks run only after validation, the old state first. If the move is rejected,
        // neither hook runs.
        Logic.DiscardState(this);
        Logic.PrepareState(newState);

        return true;
    }
}
