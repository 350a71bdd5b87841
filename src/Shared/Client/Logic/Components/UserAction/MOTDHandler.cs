/*
 * Shows the message of the day at most once per distinct text in a session. Consume turns a
 * MotdConsumable into a MessageOfTheDayAction, first removing any action Logic holds under the
 * same Id. Process removes the action once it is processed.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class MOTDHandler : UserActionLifeCycleHandler
{
    /// <summary>
    /// Text of the last MOTD handled. It starts null, so a first consumable whose message is null
    /// counts as already shown and is ignored.
    /// </summary>
    private string _lastMessage;

    public MOTDHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override void Consume(IConsumable action, ConsumableProperties props)
    {
        if (action is not MotdConsumable motdConsumable)
        {
            return;
        }

        if (motdConsumable.Message == _lastMessage)
        {
            // Prevent showing the MOTD multiple times in a session.
            // Once shown, it is considered seen.
            Log.Info("Motd already shown this session. Ignoring.");
            return;
        }

        var motdAction = new MessageOfTheDayAction(motdConsumable.Message)
        {
            ShowFullscreen = motdConsumable.ShowFullscreen
        };
        if (Logic.GetActionWithLock(motdAction.Id, out IUserAction existingAction))
        {
            Logic.RemoveRequest(existingAction);
        }

        // This is recorded even when the message is empty. After "A" is shown, an empty message
        // removes it and stores "", so a later "A" differs and shows again.
        _lastMessage = motdConsumable.Message;

        if (!string.IsNullOrEmpty(motdConsumable.Message))
        {
            RequestAction(motdAction, props);
        }
    }

    public override void Process(IUserAction action)
    {
        if (action is MessageOfTheDayAction motdAction)
        {
            Logic.RemoveRequest(motdAction);
        }
    }
}
