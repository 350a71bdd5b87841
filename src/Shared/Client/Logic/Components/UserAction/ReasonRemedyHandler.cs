/*
 * Collects a typed reason for a reason remedy. Consume builds a ReasonAction from the remedy's
 * claim suffix, display name and message. Process stores a non-empty answer as a device claim
 * under that suffix and then shows the success check.
 */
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
        if (action is not RemedyReason remedyReason)
        {
            return;
        }

        var remedyProperties = remedyReason.RemedyProperties;
        var userAction = new ReasonAction(
            remedyReason.ActionIdentifier,
            remedyProperties.ClaimSuffix,
            remedyReason.Message,
            remedyProperties.DisplayName,
            remedyReason.GroupId);

        RequestAction(userAction, props);
    }

    public override void Process(IUserAction action)
    {
        if (action is not ReasonAction reasonAction)
        {
            return;
        }

        // A null or empty reason is not accepted. The prompt is shown again with no error message
        // set.
        if (string.IsNullOrEmpty(reasonAction.Reason))
        {
            Logic.RequestNewInput(reasonAction);
            return;
        }

        // The claim is added before the feedback is shown; ShowSuccessfulFeedback removes the
        // request about two seconds later.
        _claimsHandler.AddReasonClaim(reasonAction.ClaimsSuffix, reasonAction.Reason);
        ShowSuccessfulFeedback(action);
    }
}
