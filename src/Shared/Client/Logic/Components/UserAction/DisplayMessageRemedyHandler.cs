/*
 * Turns a display-message remedy into a UI action and retires it once that action comes back for
 * processing. Consume ignores any other consumable type and builds a DisplayMessageAction from the
 * remedy's identifier, message and group for the base RequestAction. Process just asks Logic to
 * remove the request, since there is no result to validate.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction;


public class DisplayMessageRemedyHandler : UserActionLifeCycleHandler
{
    public DisplayMessageRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override void Consume(IConsumable action, ConsumableProperties props)
    {
        if (action is RemedyDisplayMessage remedyDisplayMessage)
        {
            var displayAction = new DisplayMessageAction(remedyDisplayMessage.ActionIdentifier, remedyDisplayMessage.Message, remedyDisplayMessage.GroupId);
            RequestAction(displayAction, props);
        }
    }

    public override void Process(IUserAction action)
    {
        if (action is DisplayMessageAction)
        {
            Logic.RemoveRequest(action);
        }
    }
}
