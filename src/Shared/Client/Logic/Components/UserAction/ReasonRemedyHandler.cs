using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction;

public class ReasonRemedyHandler : UserActionLifeCycleHandler
{
    private readonly IDeviceClaimsHandler _claimsHandler;

    public ReasonRemedyHandler(UserActionLifeCycleLogic logic, IDeviceClaimsHandler claimsHandler) : base(logic)
    {
        _claimsHandler = claimsHandler;
    }

    public override void Consume(IConsumable action, ConsumableProperties props)
    {
        if (action is not RemedyReason rem)
        {
            return;
        }

        var remedyProperties = rem.RemedyProperties;
        var userAction = new ReasonAction(
            rem.ActionIdentifier,
            remedyProperties.ClaimSuffix,
            rem.Message,
            remedyProperties.DisplayName,
            rem.GroupId);

        RequestAction(userAction, props);
    }

    public override void Process(IUserAction action)
    {
        if (action is not ReasonAction a)
        {
            return;
        }

        if (string.IsNullOrEmpty(a.Reason))
        {
            Logic.RequestNewInput(a);
            return;
        }

        _claimsHandler.AddReasonClaim(a.ClaimsSuffix, a.Reason);
        ShowSuccessfulFeedback(action);
    }
}
