/*
 * Holds a single Done callback set in the constructor; invoking it is left to the code that
 * consumes the object.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction;

public class TokenRenewalConsumable : IConsumable
{
    public TokenRenewalConsumable(Action done)
    {
        Done = done;
    }

    public Action Done { get; }
}
