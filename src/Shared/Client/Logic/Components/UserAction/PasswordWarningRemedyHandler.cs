/*
 * Shows a password-expiry notice: Consume turns a PasswordWarningConsumable into a
 * PasswordExpirationAction carrying its message and expiry time. Process removes that request once
 * the user answers, with nothing validated or stored.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Client.Resources;
using Shared.Client.Logic.Exceptions;
using Shared.Extensions;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.UserAction;

public class PasswordWarningRemedyHandler : UserActionLifeCycleHandler
{
    public PasswordWarningRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }


    public override void Consume(IConsumable blueprint, ConsumableProperties props)
    {
        // Other consumable types are ignored here.
        if(blueprint is not PasswordWarningConsumable consumable)
            return;

        PasswordExpirationAction action = new(consumable.Message, consumable.Expires);
        RequestAction(action, props);
    }


    public override void Process(IUserAction action)
    {
        // Any answer from the user simply dismisses the notice.
        if (action is PasswordExpirationAction expirationAction)
            this.Logic.RemoveRequest(expirationAction);
    }
}
