/*
 * Shows a notice that a shortcut from a given source is unsupported. The request is removed when
 * the user answers in Process, or when the action is deactivated.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class UnsupportedShortcutHandler : UserActionLifeCycleHandler
{
    public UnsupportedShortcutHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override void Consume(IConsumable action, ConsumableProperties props)
    {
        if (action is not UnsupportedShortcutConsumable unsupportedShortcut)
        {
            return;
        }

        var userAction = new UnsupportedShortcutAction(unsupportedShortcut.Source);
        // Deactivation removes the request even if the user never answers.
        userAction.OnDeactivate += () => { Logic.RemoveRequest(userAction); };
        RequestAction(userAction, props);
    }

    public override void Process(IUserAction action)
    {
        if (action is UnsupportedShortcutAction)
        {
            Logic.RemoveRequest(action);
        }
    }
}
